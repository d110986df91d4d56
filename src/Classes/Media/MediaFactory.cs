using System;
using System.Collections.Generic;
using System.IO;

namespace Alreno.Classes.Media
{
    /// <summary>
    /// Maps file extensions to the readers that open them; each reader's RegisterClass adds its
    /// extensions to DefaultMapping.
    /// </summary>
    public class MediaFactory
    {
        public delegate IMediaReader CreateReader(string filePath);

        private static MediaFactory defaultMapping = new MediaFactory();
        private Dictionary<string, CreateReader> mapping = new Dictionary<string, CreateReader>(StringComparer.OrdinalIgnoreCase);

        public static MediaFactory DefaultMapping
        {
            get { return defaultMapping; }
        }

        public bool IsSupported(string extension)
        {
            return extension != null && mapping.ContainsKey(extension);
        }

        public CreateReader this[string extension]
        {
            get { return mapping[extension]; }
            set { mapping[extension] = value; }
        }

        /// <summary>
        /// A reader for the file, or null when no reader takes its extension or it can't be read.
        /// </summary>
        public IMediaReader Create(string filePath)
        {
            string extension = Path.GetExtension(filePath);
            return IsSupported(extension) ? this[extension](filePath) : null;
        }
    }
}
