// Stand-in for the engine's TextMeshPro package: a text element holds its text for the host to print.
namespace TMPro
{
    public class TMP_Text
    {
        public string text = "";
    }
}
