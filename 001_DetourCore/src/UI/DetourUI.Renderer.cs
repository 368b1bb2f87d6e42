using System.Numerics;
using CycleGUI;
using CycleGUI.API;

namespace DetourCore.UI
{
    public partial class DetourUI
    {
        /// <summary>A value shown in a table row with its name and hint.</summary>
        internal record TableRow<TVal, TName, THint>(TVal val, TName name, THint hint);

        /// <summary>Draws the cart and each component's view of the world, about 20 times a second.</summary>
        static void MainRendererLoop()
        {
            while (true)
            {
                Thread.Sleep(50);
                var pos = CartLocation.latest;
                Workspace.Prop(new TransformObject
                {
                    name = "cart",
                    coord = TransformObject.Coord.GL_WORLD,
                    pos = new Vector3(pos.x, pos.y, 0) / 1000f,
                    quat = Quaternion.CreateFromYawPitchRoll(0, 0, pos.th / 180 * MathF.PI)
                });
                foreach (var c in Configuration.conf.layout.components.ToArray())
                {
                    var name = $"w-{c.name}:"; // not under "U!", which the main view hides
                    c.DrawWorld(Painter.GetPainter(name), name);
                }
            }
        }
    }
}
