/*
 * Callback signature that delivers a text message from a sender object.
 */
namespace GaldaTro.Common.Connectors
{
    using System;

    public delegate void TextEventHandler(object sender, String message);
}
