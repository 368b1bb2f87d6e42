namespace DetourCore
{
    using System;
    using CalvanexWeaverUtilities.Utilities.I18N;

    public class OdometrySettingType : DocumentAttribute
    {
        public Type setting;
    }
}
