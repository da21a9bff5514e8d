/*
 * Wraps a dotted version string and compares it with another version one numeric part at a time.
 */
using System;

namespace Installer.Core
{
    public class VersionClass
    {
        string version;

        public VersionClass(string version)
        {
            this.SetVersion(version);
        }

        public void SetVersion(string version)
        {
            this.version = version;
        }

        public bool IsEmpty()
        {
            return version == null || version.Equals("");
        }

        public string Version()
        {
            return version;
        }

        // 0 if version are equal
        // -1 if version is older than v
        //  1 if version is newer than v
        public int Compare(VersionClass v)
        {
            // Identical strings are equal without parsing.
            if (version == v.version)
                return 0;

            string[] tokens = version.Split('.');
            string[] tokens2 = v.version.Split('.');
            for (int i = 0; i < tokens.Length && i < tokens2.Length; i++)
            {
                int t = 0;
                // A part that isn't an integer counts as 0.
                try { t = int.Parse(tokens[i]); }
                catch { }
                int t2 = 0;
                try { t2 = int.Parse(tokens2[i]); }
                catch { }

                // Parts compare as numbers, not text: "7.10" against "7.9" gives 1 because 10 > 9.
                if (t < t2)
                    return -1;
                else if (t > t2)
                    return 1;
            }

            // If all shared parts match, the version with fewer parts is older: "7.2" against
            // "7.2.0" gives -1.
            if (tokens.Length < tokens2.Length)
                return -1;
            else
                return 1;
        }
    }
}
