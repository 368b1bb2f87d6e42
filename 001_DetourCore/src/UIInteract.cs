/*
 * Defines UI callbacks for text input, downward-camera correction and popups; the static Default
 * starts as Dummy, where every call throws NotSupportedException.
 */
namespace DetourCore
{
    using System;
    using static DetourCore.CartDefinition.Camera;

    public abstract class UIInteract
    {
        public abstract (bool, string) Input(string txt);
        public abstract void Correction(DownCamera dc);
        public abstract void Popup(string txt);
        /// <summary>
        /// Default is a writable static, so assign a working UI before any call reaches it.
        /// </summary>
        public static UIInteract Default = new Dummy();
    }
    public class Dummy : UIInteract
    {
        public override (bool, string) Input(string txt)
        {
            throw new NotSupportedException();
        }
        public override void Correction(DownCamera dc)
        {
            throw new NotSupportedException();
        }
        public override void Popup(string txt)
        {
            throw new NotSupportedException();
        }
    }
}
