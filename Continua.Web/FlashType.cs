/*
 * Serializable severity levels for flash messages, from None to Error.
 */
using System;
using System.Web;

namespace Continua.Web
{
    [Serializable]
    public enum FlashType
    {
        None,
        Information,
        Warning,
        Error
    }
}
