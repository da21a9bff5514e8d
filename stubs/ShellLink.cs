// Stand-in for the Windows shell's link object (COM ShellLink with IShellLinkW and IPersistFile),
// which non-Windows builds compile in place of Installer/Core/ShellLink.cs, with only the members
// Install calls. Saving writes a small text file that names the target.
using System;
using System.IO;
using System.Runtime.InteropServices.ComTypes;

namespace Installer.Core
{
    internal interface IShellLink
    {
        void SetWorkingDirectory(string pszDir);
        void SetIconLocation(string pszIconPath, int iIcon);
        void SetPath(string pszFile);
    }

    internal class ShellLink : IShellLink, IPersistFile
    {
        private string path;
        private string workingDirectory;
        private string iconLocation;

        public void SetWorkingDirectory(string pszDir)
        {
            workingDirectory = pszDir;
        }

        public void SetIconLocation(string pszIconPath, int iIcon)
        {
            iconLocation = pszIconPath + "," + iIcon;
        }

        public void SetPath(string pszFile)
        {
            path = pszFile;
        }

        public void Save(string pszFileName, bool fRemember)
        {
            File.WriteAllText(pszFileName, "[Shortcut]\nTarget=" + path + "\nWorkingDirectory=" + workingDirectory + "\nIcon=" + iconLocation + "\n");
        }

        public void GetClassID(out Guid pClassID)
        {
            throw new NotSupportedException();
        }

        public int IsDirty()
        {
            throw new NotSupportedException();
        }

        public void Load(string pszFileName, int dwMode)
        {
            throw new NotSupportedException();
        }

        public void SaveCompleted(string pszFileName)
        {
            throw new NotSupportedException();
        }

        public void GetCurFile(out string ppszFileName)
        {
            throw new NotSupportedException();
        }
    }
}
