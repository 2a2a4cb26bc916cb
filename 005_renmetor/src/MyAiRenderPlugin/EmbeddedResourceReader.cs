/*
 * Loads embedded text resources from an assembly as UTF-8 strings. Names may be given with or
 * without their leading dotted segment. ReadText checks its arguments and calls
 * TryOpenResourceStream, which tries an exact manifest lookup first and then scans every resource
 * name. A resource that cannot be found or opened surfaces as FileNotFoundException.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace MyAiRenderPlugin
{
    internal static class EmbeddedResourceReader
    {
        /// <summary>Read embedded text; name is ManifestResource.Name, or relative path e.g. Html.file.html.</summary>
        internal static string ReadText(Assembly asm, string name)
        {
            if (asm == null)
                throw new ArgumentNullException(nameof(asm));
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("资源名不能为空。", nameof(name));

            // A using block accepts a null stream, so a failed lookup falls through to the throw
            // below.
            using (var stream = TryOpenResourceStream(asm, name))
            {
                if (stream != null)
                {
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                        return reader.ReadToEnd();
                }
            }

            throw new FileNotFoundException("资源未找到: " + name);
        }

        private static Stream TryOpenResourceStream(Assembly asm, string requestedName)
        {
            try
            {
                var direct = asm.GetManifestResourceStream(requestedName);
                if (direct != null)
                    return direct;
            }
            catch
            {
                // continue with manifest scan
            }

            string[] all;
            try
            {
                all = asm.GetManifestResourceNames();
            }
            catch
            {
                return null;
            }

            if (all == null || all.Length == 0)
                return null;

            // After the first '.', support "dir.file.ext" vs full "Assembly.dir.file.ext".
            var want = requestedName;
            // For example, "Html.file.html" becomes "file.html" for the suffix match; a name with
            // no dot, or whose only dot is the last character, is used whole.
            var dot = want.IndexOf('.');
            if (dot > 0 && dot < want.Length - 1)
                want = want.Substring(dot + 1);

            string bestMatch = null;
            // The first hit in manifest order wins, and both kinds of match stop the scan, so a
            // suffix hit on an earlier name beats an exact match on a later one.
            foreach (var name in all)
            {
                if (string.IsNullOrEmpty(name))
                    continue;

                if (string.Equals(name, requestedName, StringComparison.OrdinalIgnoreCase))
                {
                    bestMatch = name;
                    break;
                }

                // The suffix test has no separator check, so "file.html" also matches a name
                // ending in "otherfile.html".
                if (name.EndsWith(want, StringComparison.OrdinalIgnoreCase))
                {
                    bestMatch = name;
                    break;
                }
            }

            if (bestMatch == null)
                return null;

            try
            {
                return asm.GetManifestResourceStream(bestMatch);
            }
            catch
            {
                return null;
            }
        }
    }
}
