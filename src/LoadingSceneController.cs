/*
 * Plays a looping sprite animation while the scene named in GameSession.nextSceneName loads in the
 * background. Activation is held until loading reaches 0.9 and at least one further second has
 * passed. The animation runs as its own coroutine alongside the loading loop in Start.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using System.Collections;

public class LoadingSceneController : MonoBehaviour
{
    public Image loadingImage;
    public Sprite[] frames;

    public float frameRate = 12f;

    IEnumerator Start()
    {
        StartCoroutine(PlayAnimation());

        string next = GameSession.Instance.nextSceneName;

        if (string.IsNullOrEmpty(next))
        {
            Debug.LogError("nextSceneName が空です");
            yield break;
        }

        AsyncOperation op = SceneManager.LoadSceneAsync(next);
        // While activation is disallowed, Unity stops async progress at 0.9, which is why the next
        // loop waits for exactly that value.
        op.allowSceneActivation = false;

        float timer = 0f;
        float minTime = 1.0f;

        while (op.progress < 0.9f)
        {
            yield return null;
        }

        // The one-second timer starts only after loading reaches 0.9, so the loading screen stays
        // up at least that long beyond that point.
        while (timer < minTime)
        {
            timer += Time.deltaTime;
            yield return null;
        }

        op.allowSceneActivation = true;
    }

    IEnumerator PlayAnimation()
    {
        if (loadingImage == null)
        {
            Debug.LogError("loadingImage が未設定です");
            yield break;
        }

        if (frames == null || frames.Length == 0)
        {
            Debug.LogError("frames が未設定です");
            yield break;
        }

        int index = 0;
        // At the default 12 fps each frame lasts about 0.083 seconds.
        float wait = 1f / frameRate;

        while (true)
        {
            loadingImage.sprite = frames[index];
            // Wraps with modulo, so with 4 frames the index runs 0, 1, 2, 3, 0 and repeats.
            index = (index + 1) % frames.Length;
            yield return new WaitForSeconds(wait);
        }
    }
}
