/*
 * Holds the firmware and PC version bounds that clsUpdater reads from a firmware package.
 */
using System;

namespace P26s2
{
    public class clsMetadata
    {
        public uint minFWVersion { set; get; }
        public uint maxFWVersion { set; get; }
        public String minPCVersion { set; get; }
        public String maxPCVersion { set; get; }

    }
}
