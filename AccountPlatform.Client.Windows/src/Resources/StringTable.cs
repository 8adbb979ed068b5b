/*
 * Holds a block of masked UTF-8 bytes, unmasks it once in the static constructor, and returns 64
 * strings cut from it on demand. Each public accessor pairs a cache slot with a byte offset and
 * length. On the first call it goes through DecodeString, which turns that byte range into a
 * string and stores it. Later calls return the stored string. The ranges sit end to end, so each
 * offset equals the previous offset plus the previous length.
 */
namespace Resources
{
    using System;
    using System.Text;

    /// <summary>
    /// Both layout settings affect only instance fields and marshaling. The class has only static
    /// members, so they do not change how the table is stored.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    internal class StringTable
    {
        /// <summary>
        /// The static constructor fills this array and unmasks it in place, so afterwards it holds
        /// plain UTF-8 bytes that every accessor slices. Any code that writes to it changes what
        /// later first calls decode.
        /// </summary>
        internal static byte[] EncodedBytes;
        /// <summary>
        /// Holds one slot per accessor, indexed 0 to 63, and a null slot means that string has not
        /// been built yet. Adding an accessor needs a larger array, since index 64 would throw
        /// IndexOutOfRangeException.
        /// </summary>
        internal static String[] CachedStrings;
        /// <summary>
        /// The runtime runs this once, before the first use of any member, so accessors always see
        /// unmasked bytes and an allocated cache.
        /// </summary>
        static StringTable()
        {
            // Sized to match the 64 accessors; every slot starts null.
            CachedStrings = new String[64];
            // Each byte is XORed with its own index and with 170, and the cast keeps the low eight
            // bits. At index 1 the mask is 1 ^ 170 = 171. At index 300 the int 300 ^ 170 = 390 is
            // cut to 390 - 256 = 134. XOR undoes itself, so a second pass would restore the masked
            // bytes; the loop must run exactly once.
            EncodedBytes = new byte[]{217,206,218,223,199,204,201,222,230,198,214,200,197,194,237,193,223,213,204,208,202,198,245,211,212,220,144,202,150,254,218,198,254,234,228,229,239,251,229,226,236,202,228,161,187,167,168,165,202,238,250,245,247,252,215,248,235,195,245,252,182,170,180,185,202,187,157,139,130,134,143,166,135,154,180,137,147,138,134,149,136,146,150,141,222,194,220,185,151,133,153,146,147,215,157,145,175,165,188,160,186,182,236,164,177,227,169,175,176,166,168,172,190,245,156,188,168,182,191,184,242,186,180,180,184,163,189,161,83,11,69,92,93,91,12,78,77,77,84,64,79,73,4,74,84,94,24,105,19,13,9,11,18,67,66,88,64,86,64,80,42,96,109,112,32,75,72,104,116,106,99,100,38,110,106,118,110,122,116,117,127,107,117,114,124,51,121,117,54,126,103,53,3,5,30,8,2,6,8,67,38,6,22,8,5,2,40,12,25,30,22,10,27,62,31,12,7,26,3,24,2,30,27,27,14,46,62,32,45,42,108,112,98,111,96,13,47,36,33,43,41,62,120,100,126,115,124,28,34,35,60,40,4,50,39,32,198,223,136,148,142,220,201,222,209,202,207,207,194,194,210,204,217,222,241,221,219,209,200,212,198,202,192,195,217,195,209,214,254,238,236,218,250,224,254,232,240,230,231,232,245,243,225,247,232,254,246,252,233,240,250,251,254,250,254,244,187,251,253,246,143,133,155,140,154,157,153,158,150,134,132,204,146,142,137,128,215,147,145,158,150,210,139,156,134,150,130,156,151,133,159,134,190,164,186,172,171,161,186,164,176,172,174,172,163,169,176,172,169,168,173,188,172,175,174,178,182,166,179,165,159,179,183,185,67,78,70,93,103,75,77,78,86,74,86,68,11,82,87,64,72,122,24,79,95,83,73,88,18,90,67,17,68,82,69,64,99,121,109,109,32,76,126,104,102,102,110,117,111,102,104,86,121,116,104,124,91,113,106,116,96,124,126,124,115,121,96,53,87,75,68,73,39,28,31,24,7,17,64,92,70,75,68,53,8,20,28,12,29,11,53,25,82,78,80,93,86,52,24,28,47,37,60,0,42,111,113,109,110,99,21,50,35,53,13,33,122,102,120,24,61,60,51,40,60,39,0,61,55,35,50,58,216,198,235,219,203,203,201,195,214,202,193,205,213,212,199,202,202,222,206,216,210,202,217,220,209,208,223,196,216,195,153,197,230,234,252,239,225,253,225,160,244,178,174,241,244,232,240,224,249,239,253,253,218,250,234,244,241,246,219,244,239,197,241,246,133,153,140,197,206,191,158,132,148,130,148,132,173,130,157,197,199,219,156,156,136,150,159,152,223,131,130,152,128,150,128,144,231,160,173,176,173,167,173,161,174,166,174,166,163,147,172,160,250,178,182,170,170,190,176,177,179,167,185,190,184,247,191,176,83,11,65,90,14,66,69,94,81,74,78,70,29,7,86,64,93,82,75,77,91,77,28,92,18,93,85,70,22,83,81,67,99,104,109,39,106,102,127,125,110,98,121,79,103,106,97,81,114,126,56,125,123,105,117,126,119,51,115,121,119,123,120,112,4,12,13,73,30,14,21,1,13,2,4,65,15,20,68,12,20,13,25,21,23,27,82,41,26,22,80,21,19,1,29,22,47,107,43,33,47,35,32,40,44,36,37,97,54,38,61,41,53,58,60,121,50,58,50,58,38,59,112,56,37,119,61,59,220,202,196,192,202,129,248,197,199,131,201,210,213,210,193,193,154,212,222,223,210,214,210,216,146,223,217,210,211,217,199,208,170,237,233,224,226,234,232,173,238,236,227,224,234,167,242,224,232,242,254,240,253,254,232,244,253,253,170,177,184,195,252,240,202,157,141,155,135,137,133,136,134,195,140,136,133,130,138,150,159,219,144,152,141,223,146,146,210,128,153,150,152,146,144,213,163,184,187,188,175,161,175,168,226,183,169,172,163,233,133,171,250,180,182,181,183,177,185,240,164,182,162,184,176,190,177,177,10,71,65,74,75,65,95,72,2,74,83,1,84,66,85,80,83,73,93,93,30,93,89,91,93,65,85,17,68,82,87,90,120,111,97,103,105,47,120,127,119,112,116,100,98,39,112,108,119,126,54,77,118,122,60,110,107,96,100,116,123,55,119,121,5,8,3,73,3,0,26,8,6,67,2,0,5,12,19,4,8,31,11,66,94,16,18,17,27,29,21,81,0,18,6,28,44,34,43,40,58,38,35,35,98,42,51,97,52,34,53,48,51,41,61,61,112,27,25,11,27,16,21,14,24,24,0,10,248,238,239,224,253,251,233,255,231,231,228,228,240,238,231,224,229,233,253,239,241,244,249,249,221,218,212,210,155,214,215,193,227,253,237,164,251,252,233,255,237,234,228,226,171,243,235,238,255,245,181,234,251,235,200,245,247,179,241,242,226,254,226,240,202,136,154,140,138,138,130,153,139,130,140,193,150,136,141,139,142,158,138,217,151,140,220,148,156,133,145,157,159,147,218,161,162,174,232,185,188,160,184,168,161,183,165,165,230,179,171,174,191,181,248,188,176,169,185,177,189,163,181,241,191,164,244,188,68,93,73,69,71,75,2,89,77,72,69,79,85,100,86,64,94,94,86,77,87,94,80,29,87,93,70,84,90,88,68,80,42,98,123,41,122,96,99,45,110,98,114,102,99,41,116,105,123,114,118,109,123,103,104,83,60,103,125,97}; for (int ks = 0; ks < EncodedBytes.Length; ks++)
                EncodedBytes[ks] = (byte)(EncodedBytes[ks] ^ ks ^ 170);
        }
        /// <summary>
        /// Decodes count bytes starting at offset as UTF-8, so count is a byte length, not a
        /// character length. A character that takes several bytes yields a shorter string. If
        /// offset plus count runs past the array, GetString throws ArgumentOutOfRangeException and
        /// nothing is cached.
        /// </summary>
        private static String DecodeString(int index, int offset, int count)
        {
            String cp = Encoding.UTF8.GetString(EncodedBytes, offset, count);
            // GetString does not return null, even for zero bytes, so once this store runs the ??
            // in the accessor stops calling here. If two threads make the first call together,
            // both may decode and store; the later store replaces an equal string.
            CachedStrings[index] = cp;
            return cp;
        }
        public static String CachedString0()
        {
            // Reads bytes 0 to 7. The ?? returns the filled slot when it is set and otherwise
            // decodes and fills it, so each range is converted once, apart from concurrent first
            // calls.
            return CachedStrings[0] ?? DecodeString(0, 0, 8);
        }
        public static String CachedString1()
        {
            // Starts at 8 because string 0 covers 8 bytes from offset 0. This string then ends at
            // 8 + 18 = 26, which is where string 2 starts.
            return CachedStrings[1] ?? DecodeString(1, 8, 18);
        }
        public static String CachedString2()
        {
            return CachedStrings[2] ?? DecodeString(2, 26, 3);
        }
        public static String CachedString3()
        {
            return CachedStrings[3] ?? DecodeString(3, 29, 17);
        }
        public static String CachedString4()
        {
            return CachedStrings[4] ?? DecodeString(4, 46, 17);
        }
        public static String CachedString5()
        {
            return CachedStrings[5] ?? DecodeString(5, 63, 24);
        }
        public static String CachedString6()
        {
            return CachedStrings[6] ?? DecodeString(6, 87, 27);
        }
        public static String CachedString7()
        {
            return CachedStrings[7] ?? DecodeString(7, 114, 51);
        }
        public static String CachedString8()
        {
            // A one-byte range at 165 gives at most one character, and string 9 starts right after
            // it at 166.
            return CachedStrings[8] ?? DecodeString(8, 165, 1);
        }
        public static String CachedString9()
        {
            return CachedStrings[9] ?? DecodeString(9, 166, 34);
        }
        public static String CachedString10()
        {
            return CachedStrings[10] ?? DecodeString(10, 200, 24);
        }
        public static String CachedString11()
        {
            return CachedStrings[11] ?? DecodeString(11, 224, 9);
        }
        public static String CachedString12()
        {
            return CachedStrings[12] ?? DecodeString(12, 233, 12);
        }
        public static String CachedString13()
        {
            return CachedStrings[13] ?? DecodeString(13, 245, 16);
        }
        public static String CachedString14()
        {
            return CachedStrings[14] ?? DecodeString(14, 261, 7);
        }
        public static String CachedString15()
        {
            return CachedStrings[15] ?? DecodeString(15, 268, 14);
        }
        public static String CachedString16()
        {
            return CachedStrings[16] ?? DecodeString(16, 282, 14);
        }
        public static String CachedString17()
        {
            return CachedStrings[17] ?? DecodeString(17, 296, 8);
        }
        public static String CachedString18()
        {
            return CachedStrings[18] ?? DecodeString(18, 304, 5);
        }
        public static String CachedString19()
        {
            return CachedStrings[19] ?? DecodeString(19, 309, 15);
        }
        public static String CachedString20()
        {
            // Offset 324 follows string 19 at 309 + 15. Changing any earlier length without
            // shifting every later offset would make neighbouring strings overlap or leave gaps.
            return CachedStrings[20] ?? DecodeString(20, 324, 27);
        }
        public static String CachedString21()
        {
            return CachedStrings[21] ?? DecodeString(21, 351, 5);
        }
        public static String CachedString22()
        {
            return CachedStrings[22] ?? DecodeString(22, 356, 11);
        }
        public static String CachedString23()
        {
            return CachedStrings[23] ?? DecodeString(23, 367, 6);
        }
        public static String CachedString24()
        {
            return CachedStrings[24] ?? DecodeString(24, 373, 9);
        }
        public static String CachedString25()
        {
            return CachedStrings[25] ?? DecodeString(25, 382, 8);
        }
        public static String CachedString26()
        {
            return CachedStrings[26] ?? DecodeString(26, 390, 11);
        }
        public static String CachedString27()
        {
            // 20 bytes from 401, directly after string 26 at 390 + 11.
            return CachedStrings[27] ?? DecodeString(27, 401, 20);
        }
        public static String CachedString28()
        {
            return CachedStrings[28] ?? DecodeString(28, 421, 15);
        }
        public static String CachedString29()
        {
            return CachedStrings[29] ?? DecodeString(29, 436, 14);
        }
        public static String CachedString30()
        {
            return CachedStrings[30] ?? DecodeString(30, 450, 11);
        }
        public static String CachedString31()
        {
            return CachedStrings[31] ?? DecodeString(31, 461, 14);
        }
        public static String CachedString32()
        {
            return CachedStrings[32] ?? DecodeString(32, 475, 13);
        }
        public static String CachedString33()
        {
            return CachedStrings[33] ?? DecodeString(33, 488, 11);
        }
        public static String CachedString34()
        {
            return CachedStrings[34] ?? DecodeString(34, 499, 15);
        }
        public static String CachedString35()
        {
            return CachedStrings[35] ?? DecodeString(35, 514, 11);
        }
        public static String CachedString36()
        {
            // Strings 36 and 37 are both 5 bytes long, one from 525 and the next from 530.
            return CachedStrings[36] ?? DecodeString(36, 525, 5);
        }
        public static String CachedString37()
        {
            return CachedStrings[37] ?? DecodeString(37, 530, 5);
        }
        public static String CachedString38()
        {
            return CachedStrings[38] ?? DecodeString(38, 535, 19);
        }
        public static String CachedString39()
        {
            return CachedStrings[39] ?? DecodeString(39, 554, 10);
        }
        public static String CachedString40()
        {
            return CachedStrings[40] ?? DecodeString(40, 564, 15);
        }
        public static String CachedString41()
        {
            return CachedStrings[41] ?? DecodeString(41, 579, 15);
        }
        public static String CachedString42()
        {
            return CachedStrings[42] ?? DecodeString(42, 594, 18);
        }
        public static String CachedString43()
        {
            return CachedStrings[43] ?? DecodeString(43, 612, 9);
        }
        public static String CachedString44()
        {
            // This 55-byte range runs from 621 through 675, and string 45 starts right after it at
            // 676.
            return CachedStrings[44] ?? DecodeString(44, 621, 55);
        }
        public static String CachedString45()
        {
            return CachedStrings[45] ?? DecodeString(45, 676, 11);
        }
        public static String CachedString46()
        {
            // 40 bytes from 687, which is 676 + 11, the end of string 45.
            return CachedStrings[46] ?? DecodeString(46, 687, 40);
        }
        public static String CachedString47()
        {
            return CachedStrings[47] ?? DecodeString(47, 727, 47);
        }
        public static String CachedString48()
        {
            return CachedStrings[48] ?? DecodeString(48, 774, 54);
        }
        public static String CachedString49()
        {
            // In every accessor the slot index matches the method's number, here 49. If they
            // differed, once the slot was filled one accessor would return another accessor's
            // string.
            return CachedStrings[49] ?? DecodeString(49, 828, 1);
        }
        public static String CachedString50()
        {
            return CachedStrings[50] ?? DecodeString(50, 829, 49);
        }
        public static String CachedString51()
        {
            // The longest range in the table, 69 bytes from 878 through 946.
            return CachedStrings[51] ?? DecodeString(51, 878, 69);
        }
        public static String CachedString52()
        {
            return CachedStrings[52] ?? DecodeString(52, 947, 66);
        }
        public static String CachedString53()
        {
            // 1013 is 947 + 66, the end of string 52.
            return CachedStrings[53] ?? DecodeString(53, 1013, 21);
        }
        public static String CachedString54()
        {
            return CachedStrings[54] ?? DecodeString(54, 1034, 14);
        }
        public static String CachedString55()
        {
            return CachedStrings[55] ?? DecodeString(55, 1048, 16);
        }
        public static String CachedString56()
        {
            return CachedStrings[56] ?? DecodeString(56, 1064, 14);
        }
        public static String CachedString57()
        {
            return CachedStrings[57] ?? DecodeString(57, 1078, 41);
        }
        public static String CachedString58()
        {
            return CachedStrings[58] ?? DecodeString(58, 1119, 40);
        }
        public static String CachedString59()
        {
            // 6 bytes from 1159, directly after string 58 at 1119 + 40.
            return CachedStrings[59] ?? DecodeString(59, 1159, 6);
        }
        public static String CachedString60()
        {
            return CachedStrings[60] ?? DecodeString(60, 1165, 33);
        }
        public static String CachedString61()
        {
            return CachedStrings[61] ?? DecodeString(61, 1198, 9);
        }
        public static String CachedString62()
        {
            return CachedStrings[62] ?? DecodeString(62, 1207, 1);
        }
        public static String CachedString63()
        {
            // The last range ends at 1208 + 4 = 1212, so the byte table must hold at least 1212
            // bytes for this call to succeed. Slot 63 is the highest index the 64-element cache
            // allows.
            return CachedStrings[63] ?? DecodeString(63, 1208, 4);
        }
    }
}
