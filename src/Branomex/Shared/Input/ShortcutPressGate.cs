namespace Branomex.Shared.Input
{
    internal sealed class ShortcutPressGate
    {
        private bool _pressed;
        
        public bool ShouldStart(bool mainKeyDown, bool mainKeyHeld)
        {
            if (!mainKeyHeld)
            {
                _pressed = false;
                return false;
            }

            if (!mainKeyDown || _pressed)
            {
                return false;
            }

            _pressed = true;
            return true;
        }

        public void Reset()
        {
            _pressed = false;
        }
    }
}
