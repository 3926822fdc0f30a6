// Stand-in for TextMesh Pro (TMPro): the terminal's input field, its text and focus.
namespace TMPro
{
    public sealed class TMP_InputField
    {
        public string text = "";
        public bool isFocused;
        public void ActivateInputField() { isFocused = true; }
        public void Select() { isFocused = true; }
    }
}
