using System;
using System.Collections.Generic;

namespace LORRIVEX.Comms.DeviceConfiguration.Configurators.G7
{
  /// <summary>
  /// Helps with comparing items
  /// </summary>
  public class G7Comparer
  {
    /// <summary>
    /// The give back parameter is a list with all list with unique items of the given list, 
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="list"></param>
    /// <returns></returns>
    public static List<List<T>> GetUniques<T>(List<List<T>> list)
    {
      Dictionary<string, bool> lookup = new Dictionary<string, bool>();
      List<List<T>> returnlist = new List<List<T>>();

      foreach (List<T> l in list)
      {
        String s = "";

        foreach (T ll in l)
        {
          s += ll + ",";
        }
        
        if (!lookup.ContainsKey(s))
        {
          lookup[s] = true;
          returnlist.Add(l);
        }
         
      }
      return returnlist;
    }

  }
}
