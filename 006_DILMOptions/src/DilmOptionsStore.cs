using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Web.Script.Serialization;

using DILMOptions.Internal;

namespace DILMOptions
{
    /// <summary>
    /// Load and save a tool's options as one object. <see cref="Load"/> and <see cref="Save"/>
    /// go through the tool's Local AppData settings; the file methods read and write the same
    /// object as JSON, either at a path the user picked or in the cross-session file under
    /// Local AppData.
    /// </summary>
    public static class DilmOptionsStore
    {
        /// <summary>
        /// Version of this object's shape, written out and read back so a future change of
        /// shape has a number to key off rather than guessing from which keys are present.
        /// </summary>
        public const int CurrentSchemaVersion = 1;

        private const string CrossSessionFileName = "options.json";

        /// <summary>
        /// Any failure reading the settings yields a default object instead of an exception.
        /// </summary>
        public static DilmOptions Load(string appFolderName)
        {
            try
            {
                return DilmOptionsMapper.FromSettings(new DilmOptionsSettings(appFolderName));
            }
            catch (Exception)
            {
                return new DilmOptions();
            }
        }

        /// <summary>
        /// Unlike Load, failures here propagate to the caller.
        /// </summary>
        public static void Save(string appFolderName, DilmOptions options)
        {
            if (options == null)
                throw new ArgumentNullException("options");

            DilmOptionsSettings settings = new DilmOptionsSettings(appFolderName);
            DilmOptionsMapper.ToSettings(options, settings);
            settings.Save();
        }

        /// <summary>
        /// Read an options object from a file the user picked with the window's Load button.
        /// Throws when the file cannot be read or does not parse, so the caller can report it.
        /// </summary>
        public static DilmOptions LoadFromFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentNullException("path");

            string json = File.ReadAllText(path);
            DilmOptions loaded = Serializer().Deserialize<DilmOptions>(json);
            // A file whose JSON is null deserializes to null, which becomes a default object.
            return loaded ?? new DilmOptions();
        }

        /// <summary>Serialize an options object to a file for the window's Save button.</summary>
        public static void SaveToFile(string path, DilmOptions options)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentNullException("path");
            if (options == null)
                throw new ArgumentNullException("options");

            // Every public property is written, including OptionsSchemaVersion as currently set.
            string json = Serializer().Serialize(options);
            File.WriteAllText(path, json);
        }

        private static JavaScriptSerializer Serializer()
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.RegisterConverters(new[] { new DateTimeOffsetConverter() });
            return serializer;
        }

        /// <summary>
        /// JavaScriptSerializer has no form of its own for DateTimeOffset (LastCheckAt): it is
        /// written as its round-trip text, which keeps the offset.
        /// </summary>
        private sealed class DateTimeOffsetConverter : JavaScriptConverter
        {
            public override IEnumerable<Type> SupportedTypes
            {
                get { return new[] { typeof(DateTimeOffset), typeof(DateTimeOffset?) }; }
            }

            public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
            {
                return new Dictionary<string, object> { { "o", ((DateTimeOffset)obj).ToString("o", CultureInfo.InvariantCulture) } };
            }

            public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
            {
                return DateTimeOffset.Parse((string)dictionary["o"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }
        }

        public static string GetCrossSessionPath(string appLocalFolderName)
        {
            if (string.IsNullOrWhiteSpace(appLocalFolderName))
                throw new ArgumentNullException("appLocalFolderName");

            return System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                appLocalFolderName,
                CrossSessionFileName);
        }

        public static bool TryLoadCrossSession(string appLocalFolderName, out DilmOptions options)
        {
            // Missing file and unreadable file both report false with a null result, so callers
            // cannot tell them apart.
            options = null;
            try
            {
                string path = GetCrossSessionPath(appLocalFolderName);
                if (!File.Exists(path))
                    return false;

                return TryLoadFromFile(path, out options);
            }
            catch (Exception)
            {
                options = null;
                return false;
            }
        }

        public static void SaveCrossSession(string appLocalFolderName, DilmOptions options)
        {
            // A null object is ignored rather than rejected, matching the best-effort contract.
            if (options == null)
                return;

            try
            {
                // Stamps the caller's object itself, so the version change is visible after the
                // call.
                options.OptionsSchemaVersion = CurrentSchemaVersion;
                string path = GetCrossSessionPath(appLocalFolderName);
                string folder = System.IO.Path.GetDirectoryName(path);
                // The per-tool folder under Local AppData may not exist on first save.
                if (!string.IsNullOrEmpty(folder))
                    Directory.CreateDirectory(folder);

                SaveToFile(path, options);
            }
            catch (Exception)
            {
                // Best effort: a failed save must never block the caller.
            }
        }

        public static bool TryLoadFromFile(string path, out DilmOptions options)
        {
            try
            {
                options = LoadFromFile(path);
                return true;
            }
            catch (Exception)
            {
                options = null;
                return false;
            }
        }
    }
}
