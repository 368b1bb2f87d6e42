// Headless stand-in for the CycleGUI UI library, which is not rebuilt here.
namespace CycleGUI.API
{
    // Types/RegPairContainer.cs writes API.PutStraightLine and API.WorkspaceProp with only
    // `using CycleGUI; using CycleGUI.API;`. A using directive does not bring the nested namespace
    // CycleGUI.API into scope as "API", so this class gives that name something to resolve to.
    public static class API
    {
        public class PutStraightLine : global::CycleGUI.API.PutStraightLine { }

        public abstract class WorkspaceProp : global::CycleGUI.API.WorkspaceProp { }
    }
}
