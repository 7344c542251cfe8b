using System;
using Configuration.Generator.Shared.XmlModels;

namespace UI.Core.Factory.Controls
{
    public enum ControlType
    {
        Text,
        Password
    }

    public static class Generators
    {
        /// <summary>A "pin" parameter is shown in a password control; every other parameter in a text control.</summary>
        public static ControlType DetectControlType(UiControl uiControl)
        {
            return string.Equals(uiControl.ParameterType, "pin", StringComparison.OrdinalIgnoreCase) ? ControlType.Password : ControlType.Text;
        }
    }
}
