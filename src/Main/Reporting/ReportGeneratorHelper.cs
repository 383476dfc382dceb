using System.IO;
using UnityEngine;

namespace Main.Reporting
{
    public static class ReportGeneratorHelper
    {
        /// <summary>
        /// The file's bytes, or null and a warning when it is missing.
        /// </summary>
        public static byte[] LoadLogo(string path, string logoName)
        {
            if (File.Exists(path))
                return File.ReadAllBytes(path);
            Debug.LogWarning($"ReportGeneratorHelper: {logoName} logo not found at {path}.");
            return null;
        }
    }
}
