/*
 * The component that the plug-in puts on its editor GameObject. Every frame it lets the remote
 * channels of the registered documents follow the network, so the host answers admin clients even
 * while its own editor is closed; on every GUI event it draws the editor window, which does nothing
 * while the editor is closed.
 */
using UnityEngine;

namespace Branomex.Shared.YamlEditor
{
    internal sealed class YamlEditorBehaviour : MonoBehaviour
    {
        private void Update()
        {
            foreach (YamlDocument document in YamlEditorRegistry.Documents)
            {
                document.Remote?.Tick();
            }
        }

        private void OnGUI()
        {
            YamlEditorWindow.Draw();
        }
    }
}
