/*
 * A RegPair that adds a QT_Transform field; its constructor only calls the base constructor.
 */
using DetourCore.Algorithms;
using FundamentalLib;


namespace DetourCore.Types
{
    /// <summary>地理的に近傍以上に位置するキーフレームペアの記録、完成されている</summary>
    public class RegPair3D : RegPair
    {
        /// <summary>テンプレート算出されているQT</summary>
        public QT_Transform qt;

        public RegPair3D() : base()
        {
        }
    }
}
