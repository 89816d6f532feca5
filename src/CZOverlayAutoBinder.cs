/*
 * Drives a CZOverlayByKey animation from GameManager state. The overlay starts when the state
 * becomes CZ. It can also start earlier, on a MAXBET during a pre state, once the preGame counter
 * has crossed from above 2 to 2 or below. Update polls the state and reads the preGame field
 * through reflection every frame, and OnMaxBetExecuted reacts to the GameManager event using the
 * state captured at the bet. Both paths share _isShowing and _armedForPreShow. Update also keeps
 * the previous frame's state and count so it can detect edges.
 */
using System.Reflection;
using UnityEngine;

public class CZOverlayAutoBinder : MonoBehaviour
{
    public GameManager gm;
    public CZOverlayByKey overlay;

    /// <summary>
    /// Reflection handle for GameManager's preGame field. If the field is not found, Update and the
    /// MAXBET handler both return at once, so the overlay never starts.
    /// </summary>
    private FieldInfo _preGameField;

    private bool _isShowing;
    private GameManager.GameState _prevState;

    // ラスト2G突入を検知したら、次のMAXBETで表示する
    private bool _armedForPreShow;

    /// <summary>
    /// Stays -1 only if the field is missing. Otherwise Start seeds it, so the first Update
    /// compares against a real count.
    /// </summary>
    private int _prevPreCount = -1;

    private void Start()
    {
        if (overlay != null)
        {
            // Hides the overlay at startup so nothing shows before the first detected state.
            overlay.Stop();
        }

        if (gm != null)
        {
            _preGameField = typeof(GameManager).GetField(
                "preGame",
                BindingFlags.Instance |
                BindingFlags.Public |
                BindingFlags.NonPublic
            );

            _prevState = gm.currentState;

            if (_preGameField != null)
            {
                // This is an unboxing cast, so preGame must hold an int or it throws
                // InvalidCastException.
                _prevPreCount = (int)_preGameField.GetValue(gm);
            }

            // The handler is removed again in OnDestroy, so a destroyed binder is not called by
            // the event.
            gm.OnMaxBetExecuted += OnMaxBetExecuted;
        }
    }

    private void OnDestroy()
    {
        if (gm != null)
        {
            gm.OnMaxBetExecuted -= OnMaxBetExecuted;
        }
    }

    private void Update()
    {
        if (gm == null || overlay == null || _preGameField == null)
        {
            return;
        }

        GameManager.GameState currentState = gm.currentState;
        int preGame = (int)_preGameField.GetValue(gm);

        bool isPreFake = currentState == GameManager.GameState.PreFake;
        bool isPreBonus = currentState == GameManager.GameState.PreBonus;
        bool isPreCZ = currentState == GameManager.GameState.PreCZ;
        bool isPreST = currentState == GameManager.GameState.PreST;

        bool isCZ = currentState == GameManager.GameState.CZ;
        bool isST = currentState == GameManager.GameState.ST;
        bool isBonusPrepare =
            currentState == GameManager.GameState.BonusPrepareRed ||
            currentState == GameManager.GameState.BonusPrepareBlue;

        bool isPre = isPreFake || isPreBonus || isPreCZ || isPreST;

        // _prevState is the state saved at the end of the previous Update. Leaving CZ is therefore
        // caught on the first frame the state differs.
        bool wasCZ = _prevState == GameManager.GameState.CZ;

        // 表示中なら BonusPrepare / ST / CZ終了 で消す
        if (_isShowing)
        {
            if (isBonusPrepare)
            {
                overlay.Stop();
                _isShowing = false;
                _armedForPreShow = false;

                Debug.Log(
                    "<color=blue>[Overlay End]</color> BonusPrepareで消去"
                );
            }
            else if (isST)
            {
                overlay.Stop();
                _isShowing = false;
                _armedForPreShow = false;

                Debug.Log(
                    "<color=blue>[Overlay End]</color> STで消去"
                );
            }
            else if (wasCZ && !isCZ)
            {
                overlay.Stop();
                _isShowing = false;
                _armedForPreShow = false;

                Debug.Log(
                    "<color=blue>[Overlay End]</color> CZ終了で消去"
                );
            }
        }

        // 前兆中にラスト2Gへ入った瞬間を検知して待機
        if (isPre && preGame <= 2 && _prevPreCount > 2)
        {
            // Edge trigger: a count going 3→2 arms the overlay. A later 2→1 does not re-arm it,
            // because the previous count is no longer above 2.
            _armedForPreShow = true;

            Debug.Log(
                string.Format(
                    "<color=yellow>[Overlay Armed]</color> ラスト2G突入検知 / pre:{0}→{1}",
                    _prevPreCount,
                    preGame
                )
            );
        }

        // 前兆を抜けたら待機を解除
        if (_armedForPreShow && !isPre)
        {
            // Leaving the pre states before any MAXBET drops the pending arm, so a later MAXBET
            // cannot start the overlay.
            _armedForPreShow = false;

            Debug.Log(
                "<color=grey>[Overlay Disarmed]</color> 前兆抜けで解除"
            );
        }

        // CZに入ったら表示
        if (isCZ && !_isShowing)
        {
            // Falls back to key "A" when there is no GameSession. PlayByKey hides the image for
            // any key other than A, B or C.
            string key =
                GameSession.Instance != null
                ? GameSession.Instance.GetSelectedKeyString()
                : "A";

            overlay.PlayByKey(key);
            _isShowing = true;

            Debug.Log(
                "<color=red>[Overlay Start]</color> CZで表示 / Key:" + key
            );
        }

        // Both values are saved last. If they were saved earlier, wasCZ and the above-2 crossing
        // check would compare against the current frame and never fire.
        _prevState = currentState;
        _prevPreCount = preGame;
    }

    private void OnMaxBetExecuted(GameManager.GameState stateAtBet)
    {
        if (gm == null || overlay == null || _preGameField == null)
        {
            return;
        }

        // Read only for the log message below.
        int preGame = (int)_preGameField.GetValue(gm);

        bool isPreFake = stateAtBet == GameManager.GameState.PreFake;
        bool isPreBonus = stateAtBet == GameManager.GameState.PreBonus;
        bool isPreCZ = stateAtBet == GameManager.GameState.PreCZ;
        bool isPreST = stateAtBet == GameManager.GameState.PreST;

        bool isCZ = stateAtBet == GameManager.GameState.CZ;
        bool isBonusPrepare =
            stateAtBet == GameManager.GameState.BonusPrepareRed ||
            stateAtBet == GameManager.GameState.BonusPrepareBlue;

        bool isPre = isPreFake || isPreBonus || isPreCZ || isPreST;

        // 待機中：前兆中のMAXBETで表示、それ以外なら待機解除
        if (_armedForPreShow && !_isShowing)
        {
            // While armed, a MAXBET in a pre state starts the overlay. A MAXBET in any other state
            // consumes the arm, so there is one bet's chance.
            if (isPre)
            {
                string key =
                    GameSession.Instance != null
                    ? GameSession.Instance.GetSelectedKeyString()
                    : "A";

                overlay.PlayByKey(key);
                _isShowing = true;
                _armedForPreShow = false;

                Debug.Log(
                    string.Format(
                        "<color=red>[Overlay Start]</color> MAXBETで表示 / preGame:{0}",
                        preGame
                    )
                );
            }
            else
            {
                _armedForPreShow = false;
            }
        }

        // The checks below only stop a running overlay. An overlay just started above survives
        // them because its state is a pre state.
        if (!_isShowing)
        {
            return;
        }

        // BonusPrepare は待機もすべて解除
        if (isBonusPrepare)
        {
            overlay.Stop();
            _isShowing = false;
            _armedForPreShow = false;

            Debug.Log(
                "<color=blue>[Overlay End]</color> BonusPrepareで消去"
            );
            return;
        }

        // 前兆でもCZでもなければ消す
        if (!(isPre || isCZ))
        {
            // A MAXBET outside the pre and CZ states stops the overlay. Unlike the BonusPrepare
            // branch, this does not touch _armedForPreShow.
            overlay.Stop();
            _isShowing = false;

            Debug.Log(
                "<color=blue>[Overlay End]</color> MAXBETで消去"
            );
        }
    }
}
