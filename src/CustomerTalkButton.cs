/*
 * Button handler that asks the game session to play the novel for its shop and customer type,
 * passing an optional return scene name.
 */
using UnityEngine;

public class CustomerTalkButton : MonoBehaviour
{
    [Header("Which shop is this?")]
    public ShopId shopId;

    [Header("Which customer?")]
    public CustomerType customerType;

    [Tooltip("空なら今のシーンに戻る（店に戻る）")]
    public string returnSceneName = "";

    // ★ボタンのOnClickからはこれだけ呼べばOK
    public void Talk()
    {
        var gs = GameSession.Instance;
        if (gs == null) return;

        gs.PlayCustomerNovelOnTalk(shopId, customerType, returnSceneName);
    }
}
