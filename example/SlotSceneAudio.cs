// SlotScene's sound: the state BGM (StateBGMManager on its own looping AudioSource), the bus volumes
// (AudioManager, with SlotAudioBinder registering the slot's BGM and SE sources), the freeze sounds
// that GameManager queues on SFXManager by id (and each freeze's effect), and the BGM that a
// ThreeChance freeze pauses.

namespace Example
{
    public static partial class Scenes
    {
        static partial void WireAudio(SlotRefs s)
        {
            var gm = s.Game;

            var bgmSource = Kit.Source("StateBGM", s.Canvas, null, true);
            var bgm = bgmSource.gameObject.AddComponent<StateBGMManager>();
            bgm.gm = gm;
            bgm.bgmSource = bgmSource;
            var states = (GameManager.GameState[])System.Enum.GetValues(typeof(GameManager.GameState));
            bgm.bgms = new StateBGMManager.StateBgmEntry[states.Length];
            for (int i = 0; i < states.Length; i++)
                bgm.bgms[i] = new StateBGMManager.StateBgmEntry { label = states[i].ToString(), state = states[i], clip = Kit.Clip("bgm" + states[i]) };

            var buses = Kit.Add<AudioManager>("AudioManager", s.Canvas);
            buses.bgmVolume = 0.8f;
            buses.seVolume = 0.9f;
            var binder = Kit.Add<SlotAudioBinder>("SlotAudioBinder", s.Canvas);
            binder.bgmMain = bgmSource;
            binder.seReel = s.Sfx.mainSource;
            binder.seHit = s.Sfx.delayedSource;

            gm.bgmSourcesToPauseOnThreeChance = new[] { bgmSource };

            // Each freeze event's own sounds, queued by GameManager on SFXManager when the freeze starts,
            // and its effect (blank frames named after the freeze).
            foreach (var f in typeof(GameManager).GetFields())
                if (f.GetValue(gm) is GameManager.FreezeEvent fe)
                {
                    fe.effects = new System.Collections.Generic.List<EffectManager.EffectSet>
                    {
                        new EffectManager.EffectSet { name = f.Name + "Effect", frames = Kit.Sprites(f.Name + "Effect", 4) },
                    };
                    fe.freezeSounds.Add(new EffectManager.SoundEvent { clip = Kit.Clip(f.Name + "Sound1"), delay = 0.2f });
                    fe.freezeSounds.Add(new EffectManager.SoundEvent { clip = Kit.Clip(f.Name + "Sound2"), delay = 1f });
                }
        }
    }
}
