using System.Globalization;
using Configuration.Generator.Shared.XmlModels;

namespace UI.Core.Factory.Controls
{
    public enum ControlType
    {
        Text,
        Password,
        Number,
        Object
    }

    public static class Generators
    {
        public static ControlType DetectControlType(UiControl uiControl)
        {
            switch (uiControl.ParameterType?.ToLower(CultureInfo.InvariantCulture))
            {
                case "pin":
                    return ControlType.Password;

                case "object":
                    return ControlType.Object;

                case "byte":
                case "int16":
                case "uint16":
                case "int32":
                case "uint32":
                case "int64":
                case "bitmask":
                case "uint64":
                case "float":
                case "double":
                    return ControlType.Number;

                default:
                    return ControlType.Text;
            }
        }
    }
}
