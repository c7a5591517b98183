using System;

/**
 * Utils.cs - helpers for the converter, none needed yet.
 * */

public class Utils
{

}
