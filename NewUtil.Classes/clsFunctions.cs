/*
 * Archive helpers built on SharpZipLib's FastZip. They zip a folder tree into one file with an
 * optional password, and extract an archive, by default into the folder that holds it. JustPath
 * supplies that default folder, and a recursive lister walks a directory tree.
 */
using System;
using System.Collections;
using System.IO;

namespace NewUtil.Classes
{
    public class clsFunctions
    {
        /// <summary>
        /// Returns everything before the last backslash after trimming; for example, "
        /// C:\data\a.zip " gives "C:\data". A path with no backslash gives an empty string, and
        /// forward slashes are not treated as separators.
        /// </summary>
        public string JustPath(string cPath)
        {
            string strTrimmedPath   = cPath.Trim();
            int intClosingSlashPos = strTrimmedPath.IndexOf('\\');

            if (intClosingSlashPos == -1)
                return "";

            return strTrimmedPath.Substring(0, strTrimmedPath.LastIndexOf('\\'));
        }

        public void ZipFiles(string inputFolderPath, string outputPathAndFile, string password)
        {
            ICSharpCode.SharpZipLib.Zip.FastZip fz = new ICSharpCode.SharpZipLib.Zip.FastZip();

            if (!String.IsNullOrWhiteSpace(password))
                fz.Password = password;

            // true recursión zip must be Full Zip
            fz.CreateZip(outputPathAndFile, inputFolderPath, true, String.Empty);
        }

        public void UnZipFiles(string zipPathAndFile)
        {
            // Extracts next to the archive, into the folder JustPath derives from its path.
            UnZipFiles(zipPathAndFile, JustPath(zipPathAndFile), String.Empty, String.Empty);
        }

        public void UnZipFiles(string zipPathAndFile, string outputFolder)
        {
            UnZipFiles(zipPathAndFile, outputFolder, String.Empty, String.Empty);
        }

        public void UnZipFiles(string zipPathAndFile, string outputFolder, string password)
        {
            UnZipFiles(zipPathAndFile, outputFolder, String.Empty, password);
        }

        public void UnZipFiles(string zipPathAndFile, string outputFolder, string specifcFile, string password)
        {
            ICSharpCode.SharpZipLib.Zip.FastZip fz = new ICSharpCode.SharpZipLib.Zip.FastZip();

            if (!String.IsNullOrWhiteSpace(password))
                fz.Password = password;

            // specifcFile is passed as FastZip's file filter argument; a password is set only when
            // it is not blank.
            fz.ExtractZip(zipPathAndFile, outputFolder, specifcFile);
        }

        // Generates a list of all the directories and files under the specified root
        private ArrayList GenerateFileList(string Dir)
        {
            ArrayList fils = new ArrayList();
            bool Empty = true;

            foreach (string file in Directory.GetFiles(Dir)) // add each file in directory
            {
                fils.Add(file);
                Empty = false;
            }

            // A directory with no files and no subdirectories is listed as its own path plus a
            // trailing slash, so empty folders still appear.
            if (Empty)
                if (Directory.GetDirectories(Dir).Length == 0) // if directory is completely empty, add it
                    fils.Add(Dir + @"/");

            // Subdirectory contents come after the current directory's files, depth first.
            foreach (string dirs in Directory.GetDirectories(Dir)) // recursive
                foreach (object obj in GenerateFileList(dirs))
                    fils.Add(obj);

            return fils; // return file list
        }
    }
}
