/*
 * Carries the raw character code of a WM_CHAR message to PasswordEdit's KeyPreview handlers.
 */
namespace GARDELIX.Forms
{
    using System;

    public class KeyPreviewArgs : EventArgs
    {
        public int intKeyCode { get; set; }
    }
}
