// Stands in for the Jalterex tracker (the device itself): its state, answered from by the handlers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DeviceStub
{
    /// <summary>
    /// What the device knows. Other files add state and handlers to this partial class: a handler is an
    /// instance method <c>int Name(DeviceConnection connection, byte[] buffer, int count)</c> marked
    /// <c>[DeviceHandler(order)]</c>; see <see cref="DeviceConnection"/> for what it returns.
    /// </summary>
    public partial class DeviceState
    {
        public const string Tsm = "TSM";

        /// <summary>Device type as the device names it: "FMB" (a plain tracker; also "FM", "AT", "TM") or "TSM".</summary>
        public string Type { get; set; } = "FMB";

        public string Version { get; set; } = "03.28.07.Rev.00";

        public string Imei { get; set; } = "356307042441013";

        public bool IsTsm => string.Equals(Type, Tsm, StringComparison.OrdinalIgnoreCase);

        public static DeviceState Plain() => new DeviceState();

        public static DeviceState TsmDevice() => new DeviceState { Type = Tsm, Version = "01.02.03", Imei = "356307042441021" };

        /// <summary>Every [DeviceHandler] method of this class, ordered by their order.</summary>
        public IList<DeviceHandler> Handlers()
        {
            return GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Select(m => (Method: m, Attribute: m.GetCustomAttribute<DeviceHandlerAttribute>()))
                .Where(x => x.Attribute != null)
                .OrderBy(x => x.Attribute.Order).ThenBy(x => x.Method.Name, StringComparer.Ordinal)
                .Select(x => (DeviceHandler)x.Method.CreateDelegate(typeof(DeviceHandler), this))
                .ToList();
        }
    }

    /// <summary>
    /// Looks at the unconsumed input <paramref name="buffer"/>[0..<paramref name="count"/>) and returns
    /// n &gt; 0 when it handled the first n bytes (replying with <c>connection.Send</c>),
    /// <see cref="DeviceConnection.NeedMore"/> (0) when they may be its own but are incomplete, or
    /// <see cref="DeviceConnection.NotMine"/> (-1) when they are not its own.
    /// </summary>
    public delegate int DeviceHandler(DeviceConnection connection, byte[] buffer, int count);

    /// <summary>Marks a handler method of <see cref="DeviceState"/>; lower orders are asked first.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class DeviceHandlerAttribute : Attribute
    {
        public DeviceHandlerAttribute(int order)
        {
            Order = order;
        }

        public int Order { get; }
    }
}
