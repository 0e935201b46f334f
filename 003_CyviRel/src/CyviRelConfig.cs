using System;
using System.IO;

namespace CyviRel
{
    /// <summary>Where CyviRel keeps its files (FormPlacement.txt); a host may point it elsewhere.</summary>
    public static class CyviRelConfig
    {
        public static string StorageFolder { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyviRel");
    }
}
