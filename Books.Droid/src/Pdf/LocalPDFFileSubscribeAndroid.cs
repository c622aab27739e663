/*
 * Turns an incoming Android intent into an open stream and a name for a PDF, accepting either a
 * PDF MIME type or a view action that carries a data URI.
 */
using System;
using System.IO;

using Android.Content;
using Android.Net;
using Android.Provider;

namespace Books.Droid.Pdf
{
    public class LocalPDFFileSubscribeAndroid
    {
        /// <summary>
        /// Returns false, with both outputs left null, when the intent cannot be opened.
        /// </summary>
        public static bool GetContent(Intent intent, Context context, out Stream fileStream, out string fileName)
        {
            fileStream = null;
            fileName = null;

            // Either test is enough, so a view intent of any type also passes.
            if (
                (!String.IsNullOrEmpty(intent.Type) && "application/pdf".Equals(intent.Type)) ||
                (Intent.ActionView.Equals(intent.Action) && intent.Data != null)
                )
            {
                // A PDF type may come without a data URI; there is then nothing to open.
                var uri = intent.Data;
                if (!String.IsNullOrEmpty(uri?.Path))
                {
                    var resolver = context.ContentResolver;
                    // The caller receives this open stream and must dispose of it.
                    fileStream = resolver.OpenInputStream(uri);

                    fileName = uri.LastPathSegment;

                    return true;
                }
            }

            return false;
        }
    }
}
