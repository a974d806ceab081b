/*
 * A bare data holder with two public string fields, a path and a folder.
 */
using System;

namespace ZoneEye.Module
{
    public class ErrList
    {
        public String xPath;
        public String xFolder;




    }
}
