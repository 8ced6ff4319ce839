// Stand-in for TextMesh Pro (TMPro: TMP_Text, TextMeshProUGUI, TMP_InputField) (Unity package, not available here).
namespace TMPro;

public class TMP_Text : UnityEngine.MonoBehaviour
{
    public virtual string text { get; set; } = "";
}
public class TextMeshProUGUI : TMP_Text { }
public class TMP_InputField : UnityEngine.MonoBehaviour
{
    public string text = "";
}
