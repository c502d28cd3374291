using System;

namespace SetupShared
{
    public static class Const
    {
        /// <summary>
        /// Oldest installed version whose install folder the destination page takes over.
        /// </summary>
        public static readonly Version MinVersion = new Version(1, 0);
    }
}
