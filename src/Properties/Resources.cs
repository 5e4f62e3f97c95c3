/*
 * Gives typed access to five bitmaps embedded in this assembly, each property looking its image up
 * by name through one shared ResourceManager and casting the result to Bitmap.
 */
using System.Drawing;
using System.Resources;

namespace P26s2.Properties
{
    internal static class Resources
    {
        /// <summary>
        /// Lookups go through the current UI culture.
        /// </summary>
        private static readonly ResourceManager resourceMan = new ResourceManager("P26s2.Properties.Resources", typeof(Resources).Assembly);

        internal static Bitmap GreenDot { get { return (Bitmap)resourceMan.GetObject("GreenDot"); } }

        internal static Bitmap GreyDot { get { return (Bitmap)resourceMan.GetObject("GreyDot"); } }

        internal static Bitmap warning { get { return (Bitmap)resourceMan.GetObject("warning"); } }

        internal static Bitmap empfangen1 { get { return (Bitmap)resourceMan.GetObject("empfangen1"); } }

        internal static Bitmap senden1 { get { return (Bitmap)resourceMan.GetObject("senden1"); } }
    }
}
