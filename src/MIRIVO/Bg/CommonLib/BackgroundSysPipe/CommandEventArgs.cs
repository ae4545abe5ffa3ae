using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MIRIVO.Bg.CommonLib.BackgroundSysPipe
{
    /// <summary>
    /// One sys-pipe message: a command and its content of type ContentType.
    /// </summary>
    public class CommandEventArgs : EventArgs
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public Command Command { get; set; }

        public Type ContentType { get; set; }

        public object Content { get; set; }
    }
}
