/*
 * Callback signature that reports an exception together with the object raising it.
 */
namespace GaldaTro.Common
{
    using System;

    public delegate void ErrorEventHandler(object sender, Exception exception);
}
