namespace QuavaVex.LogisticsArchitect
{
    internal static class InputPolicy
    {
        public static bool Block(bool visible, bool overWindow, bool dragging,
            bool editingText, bool closingFrame)
        {
            if (closingFrame) return true;
            return visible && (overWindow || dragging || editingText);
        }
    }

    // Ignore repeated OnPointerClick calls in the same frame from a single
    // physical launcher click. Only an accepted request may toggle.
    internal sealed class LauncherClickGate
    {
        private int lastFrame = -1;

        public bool Accept(int frame)
        {
            if (lastFrame == frame) return false;
            lastFrame = frame;
            return true;
        }
    }
}
