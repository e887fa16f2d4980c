/*
 * Serializable record pairing an integer number with a symbol string and its text.
 */
using System;

namespace MELMENEX.rcp.RCPTypes
{
    [Serializable]
    public class SystemTextItem
    {
        public int number;
        public string symbol;
        public string text;
    }
}
