// Stand-in for the Input System's UI input module (UnityEngine.InputSystem.UI).
namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : UnityEngine.EventSystems.BaseInputModule
    {
        // The host delivers pointer events itself, so there are no actions to assign.
        public void AssignDefaultActions()
        {
        }
    }
}
