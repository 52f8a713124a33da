// Stand-in for TextMeshPro's TextMeshProUGUI, the uGUI text component (Unity does not run here).
namespace TMPro
{
    public class TextMeshProUGUI : TMP_Text
    {
    }
}
