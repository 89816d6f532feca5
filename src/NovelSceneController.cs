using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// NovelScene: shows the novel that GameSession asked for (RequestPlayNovel) and, on Next (or
/// Space/Return), goes back to pendingNovelReturnScene and runs the post-novel actions. After game
/// over or the demo ending (destroyOnNextSceneAfterNovel) the session object is destroyed, so the
/// return scene starts with a fresh one.
/// </summary>
public class NovelSceneController : MonoBehaviour
{
    [Header("UI")]
    public TMP_Text novelIdText;
    public Image pictureImage;

    [Tooltip("ノベルの絵（未収録のため空の差し替え）")]
    public Sprite placeholderPicture;

    private bool leaving = false;

    void Start()
    {
        var gs = GameSession.Instance;
        NovelId id = gs != null ? gs.pendingNovelId : NovelId.None;

        if (novelIdText != null) novelIdText.text = id.ToString();
        if (pictureImage != null) pictureImage.sprite = placeholderPicture;
    }

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Return))
            Next();
    }

    public void Next()
    {
        var gs = GameSession.Instance;
        if (leaving || gs == null) return;
        leaving = true;

        gs.pendingNovelId = NovelId.None;
        SceneManager.LoadScene(gs.pendingNovelReturnScene);
        gs.RunPostNovelActions();

        if (gs.destroyOnNextSceneAfterNovel)
            Destroy(gs.gameObject);
    }
}
