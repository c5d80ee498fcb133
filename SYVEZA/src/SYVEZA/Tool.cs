namespace SYVEZA
{
    static class Tool
    {
        /// <summary>
        /// Takes a byte[][] "extra" and transforms it into a byte[256][] dictionary for faster lookups
        /// </summary>
        /// <param name="extra">input</param>
        /// <returns>dictionary</returns>
        public static byte[][] ExtractExtraInfo(byte[][] extra)
        {
            // 256 slots cover every possible first byte, so any entry's tag is a valid index.
            // Unmatched slots stay null.
            byte[][] infos = new byte[256][];

            //create a ref table to the extra content, indexed by the first byte of each entry
            foreach (byte[] arg in extra)
            {
                if ((arg == null) || (arg.Length == 0)) continue;
                // A later entry with the same first byte replaces an earlier one.
                infos[arg[0]] = arg;
            }

            return infos;
        }   
    }
}
