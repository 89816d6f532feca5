/*
 * A state machine with its own GameState enum. Update counts down the PRE, ST and SUPER_ST
 * counters by one per call, and the chance methods randomly start a fake or true PRE. A true PRE
 * carries a preNextState drawn with the setting's ST rate. When the PRE counter runs out,
 * ResolvePre moves to that state, setting 10 ST games if it is ST, or returns to NORMAL.
 */
using UnityEngine;

public class StateManager : MonoBehaviour
{
    /// <summary>
    /// A nested enum separate from GameManager.GameState; values of the two types are not
    /// interchangeable.
    /// </summary>
    public enum GameState
    {
        NORMAL,
        PRE_FAKE,
        PRE_TRUE,
        CZ,
        ST,
        BONUS,
        SUPER_ST
    }

    public GameState currentState = GameState.NORMAL;

    /// <summary>
    /// Settings 1 to 6 map to ST rates in GetSTRate; any other value uses the setting 1 rate.
    /// </summary>
    public int setting = 1;

    private int preGameCount = 0;
    /// <summary>
    /// Only read when a PRE_TRUE resolves; RewriteToTrue can replace it during a PRE.
    /// </summary>
    private GameState preNextState;

    private int stGameCount = 0;
    private int superGameCount = 0;
    public int bonusStock = 0;

    private void Update()
    {
        // -----------------------------
        // PRE消化
        // -----------------------------
        if (currentState == GameState.PRE_FAKE || currentState == GameState.PRE_TRUE)
        {
            // For example, a fake PRE of 8 resolves on the eighth Update call after it starts.
            preGameCount--;

            if (preGameCount <= 0)
            {
                ResolvePre();
            }
        }

        // -----------------------------
        // ST消化
        // -----------------------------
        // else: an ST that a PRE just resolved into starts counting on the next frame, as a
        // direct ST does.
        else if (currentState == GameState.ST)
        {
            stGameCount--;

            // With 10 games set, the state returns to NORMAL on the tenth call after ST began.
            if (stGameCount <= 0)
            {
                ChangeState(GameState.NORMAL);
            }
        }

        // -----------------------------
        // SUPER_ST消化
        // -----------------------------
        if (currentState == GameState.SUPER_ST)
        {
            // This block is outside the PRE/ST if-else chain, so it runs in the same call as
            // whichever branch of that chain ran.
            superGameCount--;

            if (superGameCount <= 0)
            {
                // SUPER終了 → ST開始
                ChangeState(GameState.ST);
                // Set after the switch; the ST branch already ran this frame, so the 10-game
                // countdown begins on the next call.
                stGameCount = 10; // STの回数
            }
        }
    }

    // -----------------------------
    // 単発チャンス（7.5%）
    // -----------------------------
    public void OnSingleChance()
    {
        // Overall odds per call: 7.5% times 80% gives 6% true PRE, and 7.5% times 20% gives 1.5%
        // fake PRE.
        if (Random.value < 0.075f)
        {
            if (Random.value < 0.8f)
            {
                StartTruePre(DecideCZorST());
            }
            else
            {
                StartFakePre();
            }
        }
    }

    // -----------------------------
    // 複合チャンス（50%）
    // -----------------------------
    public void OnCompositeChance()
    {
        if (Random.value < 0.5f)
        {
            StartTruePre(DecideCZorST());
        }
        else
        {
            StartFakePre();
        }
    }

    // -----------------------------
    // ドイヤー直撃
    // -----------------------------
    public void OnDirectST()
    {
        // Overrides any current state, including a PRE in progress, without going through PRE.
        ChangeState(GameState.ST);
        stGameCount = 10;
    }

    // -----------------------------
    // PRE（ふるい）
    // -----------------------------
    private void StartFakePre()
    {
        // Sets the state directly rather than through ChangeState, so PRE entry is never logged.
        currentState = GameState.PRE_FAKE;
        preGameCount = GetFakePreGame();
    }

    private void StartTruePre(GameState next)
    {
        currentState = GameState.PRE_TRUE;
        preNextState = next;
        preGameCount = GetTruePreGame();
    }

    private void ResolvePre()
    {
        if (currentState == GameState.PRE_TRUE)
        {
            // A CZ target gets no counter here, so CZ stays until other code changes the state.
            ChangeState(preNextState);

            if (preNextState == GameState.ST)
            {
                stGameCount = 10;
            }
        }
        else
        {
            ChangeState(GameState.NORMAL);
        }
    }

    // -----------------------------
    // やめ恐！（PRE_FAKE → TRUE）
    // -----------------------------
    public void RewriteToTrue(GameState next)
    {
        // Only a fake PRE can be rewritten; preGameCount is kept, so the PRE still ends after its
        // remaining games.
        if (currentState == GameState.PRE_FAKE)
        {
            currentState = GameState.PRE_TRUE;
            preNextState = next;
        }
    }

    // -----------------------------
    // 抽選ロジック
    // -----------------------------
    private GameState DecideCZorST()
    {
        // For example, at setting 6 this returns ST 40% and CZ 60%; through OnSingleChance that is
        // 0.075 × 0.8 × 0.4, or 2.4% ST per call.
        float stRate = GetSTRate();

        if (Random.value < stRate)
        {
            return GameState.ST;
        }
        else
        {
            return GameState.CZ;
        }
    }

    // -----------------------------
    // 設定テーブル
    // -----------------------------
    private float GetSTRate()
    {
        switch (setting)
        {
            case 1: return 0.10f;
            case 2: return 0.15f;
            case 3: return 0.20f;
            case 4: return 0.25f;
            case 5: return 0.30f;
            case 6: return 0.40f;
            default: return 0.10f;
        }
    }

    private int GetFakePreGame()
    {
        // 70%で8、30%で16
        return (Random.value < 0.7f) ? 8 : 16;
    }

    private int GetTruePreGame()
    {
        // Cumulative thresholds give 8 games 15%, 9 games 15%, 16 games 35% and 17 games 35%.
        float r = Random.value;

        if (r < 0.15f) return 8;
        if (r < 0.30f) return 9;
        if (r < 0.65f) return 16;
        return 17;
    }

    // -----------------------------
    // 状態遷移
    // -----------------------------
    private void ChangeState(GameState next)
    {
        currentState = next;
        Debug.Log("状態変更 → " + currentState);
    }
}
