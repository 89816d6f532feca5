/// <summary>
/// The seven shops. Shop k has value k: GameSession.GetShopIndex clamps to 0..6 and the customer
/// novels (NovelId.CustomerA_Shop0..CustomerC_Shop6) are laid out by that value.
/// </summary>
public enum ShopId
{
    Shop0, Shop1, Shop2, Shop3, Shop4, Shop5, Shop6
}
