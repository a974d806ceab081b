/*
 * Plain record that pairs a folder name with a path and a creation timestamp, with no logic or
 * validation.
 */
using System;

namespace ZoneEye.Module.Repositories
{
    public class LogFolderTable
    {
        public string Folder { get; set; }
        public string Path { get; set; }
        public DateTime CreateDate { get; set; }
    }
}
