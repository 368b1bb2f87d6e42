/*
 * A document attribute that records a settings type in its setting field.
 */
namespace DetourCore
{
    using System;
    using static CalvanexWeaverUtilities.Utilities.I18N;

    public class OdometrySettingType : DocumentAttribute
    {
        public Type setting;
    }
}
