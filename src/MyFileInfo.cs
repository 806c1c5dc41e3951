/*
 * Converts drawing paths between full and relative forms anchored at a "\Drawings" folder and
 * rebuilds a full path from a project folder and a relative path. It also computes or compares
 * base64 MD5 digests of file contents. MyFileInfo only groups a file's name, relative path and
 * full path. The path helpers find the folder on a lowered copy of the input but cut substrings
 * from the original, so the caller's casing is kept.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace AldaVio.ODA
{
    internal class MyFileInfo
    {
        public string fileName { get; set; }
        public string relPath { get; set; }
        public string fullPath { get; set; }

    }
    internal static class RelativeDrawingPathHelpers
    {
        internal static string GetRelDrawingPathFromFullPath(string fullPath)
        {
            if (string.IsNullOrEmpty(fullPath))
                throw new ArgumentNullException("fullPath cannot be null");

            // Example: "C:\Proj\Drawings\A\x.dwg" matches at index 7 and returns
            // "\Drawings\A\x.dwg"; LastIndexOf makes the deepest Drawings folder win when several
            // are nested.
            int splitChar = fullPath.ToLower().LastIndexOf("\\drawings\\");
            if (splitChar == -1)
            {
                //not found
                //check for drawings at the last index
                splitChar = fullPath.ToLower().LastIndexOf("\\drawings");
                if (splitChar == -1)
                {//this means the \\Drawings folder wasnt in the fullPath and we have to throw exception
                    throw new ArgumentOutOfRangeException("Full path must contain a \\Drawings path");
                }
            }

            return fullPath.Substring(splitChar);
        }

        internal static string GetRelPathWithoutFileName(string fullOrRelPath)
        {
            if (string.IsNullOrEmpty(fullOrRelPath))
                throw new ArgumentNullException("fullOrRelPath cannot be null");



            int splitCharStart = fullOrRelPath.ToLower().LastIndexOf("\\drawings\\");
            if (splitCharStart == -1)
            {
                //bad Rel Path Or Full Path
                throw new ArgumentOutOfRangeException("Full path must contain a \\Drawings path");

            }
            int splitCharEnd = fullOrRelPath.ToLower().LastIndexOf("\\");
            if (splitCharEnd == -1)
            {
                //bad path
                throw new ArgumentOutOfRangeException("Full path must contain a \\ after the Drawings\\ folder path");
            }
            // The result runs from "\Drawings\" up to the last backslash, dropping the file name:
            // "\Drawings\A\x.dwg" gives "\Drawings\A", and "\Drawings\x.dwg" gives "\Drawings".
            return fullOrRelPath.Substring(splitCharStart, (splitCharEnd - splitCharStart));
        }

        internal static string GetFullPathFromRelPath(string projectPath,string relPath)
        {
            if (string.IsNullOrEmpty(projectPath))
                throw new ArgumentNullException("projectPath cannot be null");
            if (string.IsNullOrEmpty(relPath))
                throw new ArgumentNullException("relPath cannot be null");

            //relPath has a "\" in front of it
            string rS = projectPath;

            // The leading backslash is removed because Path.Combine returns a rooted second
            // argument on its own, which would discard projectPath.
            if(relPath.StartsWith(@"\"))
                rS = Path.Combine(rS, relPath.Substring(1));
            else
                rS = Path.Combine(rS, relPath);

            return rS;
        }

        internal static bool MD5HashEquals(string fileNameAndPath, string md5Hash)
        {
            // FileShare.ReadWrite allows hashing a file that another process still has open for
            // writing.
            using (var fs = new FileStream(fileNameAndPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var md5 = new System.Security.Cryptography.MD5CryptoServiceProvider())
                {
                    byte[] hash = md5.ComputeHash(fs);
                    fs.Close();
                    // The comparison is ordinal and case-sensitive against base64 text in the same
                    // form GetMD5Hash returns.
                    return Convert.ToBase64String(hash).Equals(md5Hash);
                }
        }
        internal static string GetMD5Hash(string fileNameAndPath)
        {
            using (var fs = new FileStream(fileNameAndPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var md5 = new System.Security.Cryptography.MD5CryptoServiceProvider())
            {
                byte[] hash = md5.ComputeHash(fs);
                fs.Close();
                return Convert.ToBase64String(hash);
            }
 
        }

    }
}
