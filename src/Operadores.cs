/*
 * Compares dotted version numbers by turning each into a single integer and reporting whether the
 * second is strictly greater than the first.
 */
using System;

namespace AlveRen.Updater
{
    public static class Operadores
    {
        public static bool IsNewer(this System.Version ActualVersion, System.Version CompareVersion)
        {
            if (ActualVersion == null || CompareVersion == null)
                return false;
            return IsNewer(ActualVersion.ToString(), CompareVersion.ToString());
        }
        public static bool IsNewer(this string ActualVersion, string CompareVersion)
        {
            if (CompareVersion.ToNumber() > ActualVersion.ToNumber())
                return true;
            else
                return false;
        }
        static int ToNumber(this string version)
        {
            return Convert.ToInt32(version.Replace(".", ""));
        }
    }
}
