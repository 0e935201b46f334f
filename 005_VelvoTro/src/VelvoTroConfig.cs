/*
 * Holds static settings that the other classes read: a default product key, optional path
 * overrides, and a case-insensitive map from product key to online fallback URL. Initialize sets
 * the default only while none is set, but it still records fallback URLs on every call. Reset
 * clears everything so that a later Initialize applies again.
 */
using System;
using System.Collections.Generic;

namespace VelvoTro
{
    /// <summary>Per-application configuration. Call <see cref="Initialize"/> once at startup.</summary>
    public static class VelvoTroConfig
    {
        private static readonly Dictionary<string, string> _onlineFallbacks =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static string DefaultProductKey { get; private set; }
        public static string DocumentationRootOverride { get; set; }
        public static string ManagerExePathOverride { get; set; }
        public static bool IsInitialized { get; private set; }

        public static void Initialize(string productKey, string onlineFallbackUrl = null)
        {
            if (string.IsNullOrWhiteSpace(productKey))
                throw new ArgumentException("productKey cannot be null or empty.", nameof(productKey));
            // A second Initialize with key B after key A keeps A as the default, yet still stores
            // B's URL.
            if (string.IsNullOrEmpty(DefaultProductKey))
                DefaultProductKey = productKey;
            if (!string.IsNullOrWhiteSpace(onlineFallbackUrl))
                _onlineFallbacks[productKey] = onlineFallbackUrl;
            IsInitialized = true;
        }

        public static void RegisterOnlineFallback(string productKey, string onlineFallbackUrl)
        {
            if (string.IsNullOrWhiteSpace(productKey))
                throw new ArgumentException("productKey cannot be null or empty.", nameof(productKey));
            if (!string.IsNullOrWhiteSpace(onlineFallbackUrl))
                _onlineFallbacks[productKey] = onlineFallbackUrl;
        }

        public static string GetOnlineFallback(string productKey)
        {
            if (string.IsNullOrWhiteSpace(productKey))
                return null;
            // The lookup ignores case. URLs are stored exactly as given and are only checked for
            // https when HardenedLauncher opens them.
            return _onlineFallbacks.TryGetValue(productKey, out var url) ? url : null;
        }

        public static void Reset()
        {
            _onlineFallbacks.Clear();
            DefaultProductKey = null;
            DocumentationRootOverride = null;
            ManagerExePathOverride = null;
            IsInitialized = false;
        }
    }
}
