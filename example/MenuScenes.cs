// The scenes of the menus and the day: what each Unity scene holds, built in code. Each builder
// makes the objects its scripts drive, sets their Inspector fields, and gives the buttons the
// onClick that the scene gives them.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    public static partial class Scenes
    {
        /// <summary>
        /// The constant names differ from the scene strings: Room loads "ReturnHub", Map loads
        /// "Hub" and PrizeCounter loads "PrizeHub".
        /// </summary>
        public const string Start = "StartScene";
        public const string Room = "ReturnHub";
        public const string Map = "Hub";
        public const string PrizeCounter = "PrizeHub";
        public const string Loading = "LoadingScene";
        public const string Novel = "NovelScene";
        public const string Slot = "SlotScene";

        /// <summary>
        /// Pairs each scene name with the builder that makes that scene's objects.
        /// </summary>
        public static void RegisterAll()
        {
            Engine.RegisterScene(Start, BuildStart);
            Engine.RegisterScene(Room, BuildRoom);
            Engine.RegisterScene(Map, BuildMap);
            Engine.RegisterScene(PrizeCounter, BuildPrizeCounter);
            Engine.RegisterScene(Loading, BuildLoading);
            Engine.RegisterScene(Novel, BuildNovel);
            Engine.RegisterScene(Slot, BuildSlot);
        }

        // ---------------- StartScene ----------------

        static void BuildStart()
        {
            // Among the builders shown, only this one makes a GameSession, and it does so before
            // the canvas.
            BuildSession();

            var canvas = Kit.Obj("Canvas").transform;
            Kit.Text("Title", canvas, "PACHISLOT DAYS");
            var logo = Kit.Image("TitleLogo", canvas);
            // The animator gets four blank frames, TitleLogo_00 to TitleLogo_03, for the logo
            // image.
            var flip = logo.gameObject.AddComponent<FrameSpriteAnimator>();
            flip.target = logo;
            flip.frames = Kit.Sprites("TitleLogo", 4);
            Kit.Add<DestroyGameSessionOnStartScene>("SessionCleaner");

            // The menu object sits outside the canvas; its methods are bound below as the buttons'
            // persistent listeners.
            var menu = Kit.Obj("StartMenu").AddComponent<StartMenuController>();
            // The load panel starts inactive, so Host's Find skips CloseLoad and the card buttons
            // inside it until the panel is made active.
            var panel = Kit.Obj("LoadPanel", canvas, active: false);
            menu.loadPanel = panel;

            // Only the three main buttons get ButtonAutoColor and IgnoreTransparentUIImage; the
            // panel's buttons get neither.
            foreach (var b in new[]
            {
                Kit.Button("NewGame", canvas, "はじめから", menu.NewGame),
                Kit.Button("Continue", canvas, "つづきから", menu.LoadGame),
                Kit.Button("OpenLoad", canvas, "ロード", menu.OpenLoadPanel),
            })
            {
                b.gameObject.AddComponent<ButtonAutoColor>();
                b.gameObject.AddComponent<IgnoreTransparentUIImage>();
            }

            // Without save, StartScene's cards have Load and Delete buttons but no Save.
            SaveCards(panel.transform, withSave: false);
            Kit.Button("CloseLoad", panel.transform, "とじる", menu.CloseLoadPanel);

            // Kit.Source turns playOnAwake off, so it is turned back on after the call for the
            // title music to start with the scene.
            var bgm = Kit.Source("BGM", canvas, "bgm_title", loop: true);
            bgm.playOnAwake = true;
            bgm.volume = 0.8f;
            // "slide BgmVolume 0.5" finds this slider by its object name.
            var slider = Kit.Add<Slider>("BgmVolume", canvas);
            var volume = slider.gameObject.AddComponent<BGMVolumeController>();
            volume.bgmSource = bgm;
            volume.slider = slider;
        }

        /// <summary>StartScene's GameSession: its Inspector defaults, one shop config per shop and the open rules.</summary>
        static void BuildSession()
        {
            var go = Kit.Obj("GameSession");
            var gs = go.AddComponent<GameSession>();
            // One AudioSource on the session object carries both the click sound and the purchase
            // sound.
            var se = go.AddComponent<AudioSource>();
            se.playOnAwake = false;
            gs.uiSeSource = se;
            gs.clickSe = Kit.Clip("clickSe");
            gs.purchaseSeSource = se;
            gs.purchaseSE = Kit.Clip("purchaseSE");
            // Guide book level n plays the recollection that it opens.
            gs.guideBookPurchaseNovelIds = new[] { NovelId.Gallery_1, NovelId.Gallery_2, NovelId.Gallery_3, NovelId.Gallery_4, NovelId.Gallery_5 };

            // Enum.GetValues returns the shop ids sorted by value, so config k gets the k-th id
            // and is named "Shop" plus k.
            var ids = (ShopId[])Enum.GetValues(typeof(ShopId));
            gs.shops = new ShopConfigSO[ids.Length];
            // For k = 2 the config is named Shop2, with strong days 3, 10, 17, 24 and 31.
            for (int k = 0; k < ids.Length; k++)
            {
                var cfg = ScriptableObject.CreateInstance<ShopConfigSO>();
                cfg.name = "Shop" + k;
                cfg.shopId = ids[k];
                // Each shop has its strong day once a week, shop 0 on day 1.
                cfg.strongDays = new[] { k + 1, k + 8, k + 15, k + 22, k + 29 };
                gs.shops[k] = cfg;
            }

            // Shops 0-2 open every day, the others on fixed days.
            gs.openRules = new[]
            {
                new GameSession.ShopOpenRule { shopId = ShopId.Shop0, openDays = new int[0] },
                new GameSession.ShopOpenRule { shopId = ShopId.Shop1, openDays = new int[0] },
                new GameSession.ShopOpenRule { shopId = ShopId.Shop2, openDays = new int[0] },
                new GameSession.ShopOpenRule { shopId = ShopId.Shop3, openDays = new[] { 2, 9, 16, 23, 30 } },
                new GameSession.ShopOpenRule { shopId = ShopId.Shop4, openDays = new[] { 3, 10, 17, 24, 31 } },
                new GameSession.ShopOpenRule { shopId = ShopId.Shop5, openDays = new[] { 1, 7, 11, 17, 21, 27 } },
                new GameSession.ShopOpenRule { shopId = ShopId.Shop6, openDays = new[] { 7, 14, 21, 28 } },
            };
        }

        /// <summary>The three save slot cards with their buttons.</summary>
        static void SaveCards(Transform parent, bool withSave)
        {
            // Cards are numbered 1 to 3 and every object name carries the number, so "click
            // Slot2Load" picks the second card's button.
            for (int n = 1; n <= 3; n++)
            {
                var card = Kit.Image("Slot" + n, parent);
                var view = card.gameObject.AddComponent<SaveSlotView>();
                view.slot = n;
                view.cardBackground = card;
                view.slotTitleText = Kit.Text($"Slot{n}Title", card.transform);
                view.statusText = Kit.Text($"Slot{n}Status", card.transform);
                view.dayText = Kit.Text($"Slot{n}Day", card.transform);
                view.timeText = Kit.Text($"Slot{n}Time", card.transform);
                view.medalText = Kit.Text($"Slot{n}Medal", card.transform);
                view.keyText = Kit.Text($"Slot{n}Key", card.transform);
                view.levelText = Kit.Text($"Slot{n}Level", card.transform);

                // The button script gets the same slot number as the view and a reference to that
                // view.
                var slot = card.gameObject.AddComponent<SaveSlotButton>();
                slot.slot = n;
                slot.slotView = view;
                if (withSave) Kit.Button($"Slot{n}Save", card.transform, "セーブ", slot.Save);
                Kit.Button($"Slot{n}Load", card.transform, "ロード", slot.Load);
                Kit.Button($"Slot{n}Delete", card.transform, "削除", slot.Delete);
            }
        }

        // ---------------- ReturnHub (the room) ----------------

        static void BuildRoom()
        {
            var canvas = Kit.Obj("Canvas").transform;

            var clock = Kit.Add<ClockUIBinder>("Clock", canvas);
            clock.dayText = Kit.Text("Day", clock.transform);
            clock.timeText = Kit.Text("Time", clock.transform);

            var art = Kit.Image("DayArt", canvas);
            var switcher = art.gameObject.AddComponent<DayImageSwitcher>();
            switcher.targetImage = art;
            switcher.beforeUnlockSprite = Kit.Sprite("beforeUnlockSprite");
            switcher.afterUnlockSprite = Kit.Sprite("afterUnlockSprite");

            var late = Kit.Image("Day16Poster", canvas, "day16Poster");
            late.gameObject.AddComponent<DayVisibleController>();

            var counter = Kit.Add<SpecialPrizeCounterUI>("SpecialPrizes", canvas);
            // counterText goes through Kit.Set, which finds the field by name and reaches
            // non-public fields as well.
            Kit.Set(counter, "counterText", Kit.Text("SpecialPrizeCount", counter.transform));

            // The character panel starts inactive, so SelectA to SelectC and CloseCharacter are
            // not found by Host until the panel is made active.
            var characterPanel = Kit.Obj("CharacterPanel", canvas, active: false);
            // The toggle sits on its own object, not on the panel it is given.
            var toggle = Kit.Add<CharacterPanelToggle>("CharacterToggle", canvas);
            toggle.characterPanel = characterPanel;
            Kit.Button("Character", canvas, "キャラ選択", toggle.TogglePanel);
            // The select script sits on the panel itself and names that same object as its
            // panelRoot.
            var select = characterPanel.AddComponent<CharacterSelectPanel>();
            select.panelRoot = characterPanel;
            select.frameA = Kit.Image("FrameA", characterPanel.transform, "frameA");
            select.frameB = Kit.Image("FrameB", characterPanel.transform, "frameB");
            select.frameC = Kit.Image("FrameC", characterPanel.transform, "frameC");
            Kit.Button("SelectA", characterPanel.transform, "A", select.SelectA);
            Kit.Button("SelectB", characterPanel.transform, "B", select.SelectB);
            Kit.Button("SelectC", characterPanel.transform, "C", select.SelectC);
            Kit.Button("CloseCharacter", characterPanel.transform, "とじる", toggle.HidePanel);

            var saves = Kit.Obj("SavePanel", canvas);
            // The room's save panel is active from the start, and its cards include Save buttons.
            SaveCards(saves.transform, withSave: true);

            var room = Kit.Add<RoomMenuController>("RoomMenu", canvas);
            Kit.Button("Sleep", canvas, "寝る", room.Sleep);
            Kit.Button("ToMap", canvas, "地図へ", room.GoToMap);
        }

        // ---------------- Hub (the map) ----------------

        static void BuildMap()
        {
            var canvas = Kit.Obj("Canvas").transform;
            var map = Kit.Add<HubMapController>("Map", canvas);
            var ids = (ShopId[])Enum.GetValues(typeof(ShopId));
            map.shops = new HubMapController.ShopEntry[ids.Length];
            for (int k = 0; k < ids.Length; k++)
            {
                // index copies k because a lambda captures the loop variable itself: without the
                // copy every shop button would call OpenShop with ids.Length, the value k has
                // after the loop.
                int index = k;
                var panel = Kit.Obj($"Shop{k}Panel", canvas);
                var entry = map.shops[k] = new HubMapController.ShopEntry { shopId = ids[k], panel = panel };
                entry.shopButton = Kit.Button($"Shop{k}", canvas, $"店{k}", () => map.OpenShop(index));

                // As many machines as a day can hold (5); the script shows today's.
                entry.machineButtons = new Button[5];
                for (int i = 0; i < entry.machineButtons.Length; i++)
                {
                    // The same copy for machines: without it each machine button would pass 5.
                    int machine = i;
                    entry.machineButtons[i] = Kit.Button($"Shop{k}Machine{i}", panel.transform, $"{i + 1}番台", () => map.StartMachine(machine));
                }
                // One talk button per customer type in each shop; since no onClick is given, its
                // listeners are the click sound and then Talk, added after it.
                foreach (CustomerType type in Enum.GetValues(typeof(CustomerType)))
                {
                    var b = Kit.Button($"Shop{k}Customer{type}", panel.transform, $"客{type}", null);
                    var talk = b.gameObject.AddComponent<CustomerTalkButton>();
                    talk.shopId = ids[k];
                    talk.customerType = type;
                    b.onClick.AddPersistentListener(talk.Talk);
                }
                // panel is a fresh local on each pass, so each close button hides its own shop's
                // panel.
                Kit.Button($"Shop{k}Close", panel.transform, "もどる", () => panel.SetActive(false));
            }

            // No onClick is passed, so beyond the click sound the button's effect rests on
            // ReturnToHubButton and its hubSceneName, here "PrizeHub".
            Kit.Button("ToPrizeCounter", canvas, "景品交換所", null).gameObject.AddComponent<ReturnToHubButton>().hubSceneName = PrizeCounter;
            Kit.Button("ToRoom", canvas, "部屋へ", null).gameObject.AddComponent<ReturnToHubButton>().hubSceneName = Room;
        }

        // ---------------- PrizeHub (the prize counter) ----------------

        static void BuildPrizeCounter()
        {
            var canvas = Kit.Obj("Canvas").transform;
            var hub = Kit.Add<PrizeHubManager>("PrizeHub", canvas);
            hub.messageText = Kit.Text("Message", canvas);
            hub.medalText = Kit.Text("Medals", canvas);
            // An empty label is not null, so each of these buttons still gets a label child, with
            // empty text.
            hub.btnSpecialPrize = Kit.Button("SpecialPrize", canvas, "", hub.Select_SpecialPrize);
            hub.btnTimeItem = Kit.Button("TimeItem", canvas, "", hub.Select_TimeItem);
            hub.btnGuideBook = Kit.Button("GuideBook", canvas, "", hub.Select_GuideBook);
            hub.btnUnlockA = Kit.Button("UnlockA", canvas, "", hub.Select_UnlockA);
            hub.btnUnlockB = Kit.Button("UnlockB", canvas, "", hub.Select_UnlockB);
            hub.btnUnlockC = Kit.Button("UnlockC", canvas, "", hub.Select_UnlockC);
            hub.btnUnlockA2 = Kit.Button("UnlockA2", canvas, "", hub.Select_UnlockA2);
            hub.btnUnlockB2 = Kit.Button("UnlockB2", canvas, "", hub.Select_UnlockB2);
            hub.btnUnlockC2 = Kit.Button("UnlockC2", canvas, "", hub.Select_UnlockC2);
            hub.btnAutoPlay = Kit.Button("AutoPlay", canvas, "", hub.Select_AutoPlay);
            hub.btnExchange = Kit.Button("Exchange", canvas, "交換", hub.ConfirmExchange);
            Kit.Button("BackToMap", canvas, "もどる", hub.BackToHub);
        }

        // ---------------- LoadingScene ----------------

        static void BuildLoading()
        {
            // The loading image's object also holds the controller, which gets four frames,
            // loading_00 to loading_03.
            var image = Kit.Image("Loading", Kit.Obj("Canvas").transform);
            var loading = image.gameObject.AddComponent<LoadingSceneController>();
            loading.loadingImage = image;
            loading.frames = Kit.Sprites("loading", 4);
        }
    }
}
