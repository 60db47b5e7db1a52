/*
 * Holds the tool's version as a three-part string and a four-part detailed string.
 */
using System;

namespace LGLite
{
    class Constants
    {
        public static class Version
        {
            public const string LGLiteVersionString = "1.7.0";
            public const string LGLiteDetailedVersionString = "1.7.0.0";
        }
    }
}
