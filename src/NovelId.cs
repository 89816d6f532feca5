/// <summary>
/// Members take implicit integers from None = 0, so inserting one mid-list renumbers everything
/// after it. Each of CustomerA, CustomerB and CustomerC has seven consecutive members, Shop0 to
/// Shop6, in that customer order. The last two members sit after these blocks.
/// </summary>
public enum NovelId
{
    None,
    Main_Day1,
    Main_Day7,
    Main_Day16,
    Main_Start,
    Main_Day15End,
    SpecialPrize_10,
    Gallery_1,
    Gallery_2,
    Gallery_3,
    Gallery_4,
    Gallery_5,
    CustomerA_Shop0,
    CustomerA_Shop1,
    CustomerA_Shop2,
    CustomerA_Shop3,
    CustomerA_Shop4,
    CustomerA_Shop5,
    CustomerA_Shop6,
    CustomerB_Shop0,
    CustomerB_Shop1,
    CustomerB_Shop2,
    CustomerB_Shop3,
    CustomerB_Shop4,
    CustomerB_Shop5,
    CustomerB_Shop6,
    CustomerC_Shop0,
    CustomerC_Shop1,
    CustomerC_Shop2,
    CustomerC_Shop3,
    CustomerC_Shop4,
    CustomerC_Shop5,
    CustomerC_Shop6,

    Main_Day1FirstMap,
    Main_ShopClose
}
