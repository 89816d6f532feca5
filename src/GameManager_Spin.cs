/*
 * Maps a role and a reel index r to an array of stop positions for that reel. None, Replay, Bell,
 * the six chance roles and ThreeChance each give a four-entry array per reel. The sevens give a
 * single entry that ignores r, and unlisted roles give null.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

public partial class GameManager
{
    int[] GetStopIndexes(Role role, int r)
    {
        switch (role)
        {
            case Role.None:
                // An r other than 0 or 1, including a negative one, takes the third array.
                return r == 0 ? new[] { 0, 5, 10, 15 } :
                       r == 1 ? new[] { 1, 5, 11, 15 } :
                                new[] { 4, 9, 14, 19 };

            case Role.Replay:
                return r == 0 ? new[] { 0, 5, 10, 15 } :
                       r == 1 ? new[] { 2, 7, 12, 17 } :
                                new[] { 0, 5, 10, 15 };

            case Role.Bell:
                return r == 0 ? new[] { 1, 6, 11, 16 } :
                       r == 1 ? new[] { 1, 6, 11, 16 } :
                                new[] { 2, 7, 12, 17 };

            case Role.ChanceLeft:
                return r == 0 ? new[] { 1, 6, 11, 16 } :
                       r == 1 ? new[] { 1, 6, 11, 16 } :
                                new[] { 3, 8, 13, 18 };

            case Role.ChanceMiddle:
                return r == 0 ? new[] { 0, 5, 10, 15 } :
                       r == 1 ? new[] { 2, 7, 12, 17 } :
                                new[] { 4, 9, 14, 19 };

            case Role.ChanceRight:
                // Shares the first two reels with None and differs only on the third.
                return r == 0 ? new[] { 0, 5, 10, 15 } :
                       r == 1 ? new[] { 1, 5, 11, 15 } :
                                new[] { 2, 7, 12, 17 };

            case Role.ChanceLM:
                return r == 0 ? new[] { 1, 6, 11, 16 } :
                       r == 1 ? new[] { 3, 8, 13, 18 } :
                                new[] { 4, 9, 14, 19 };

            case Role.ChanceLR:
                return r == 0 ? new[] { 1, 6, 11, 16 } :
                       r == 1 ? new[] { 0, 5, 10, 15 } :
                                new[] { 2, 7, 12, 17 };

            case Role.ChanceMR:
                return r == 0 ? new[] { 0, 5, 10, 15 } :
                       r == 1 ? new[] { 3, 8, 13, 18 } :
                                new[] { 2, 7, 12, 17 };

            case Role.ThreeChance:
                return r == 0 ? new[] { 2, 7, 12, 17 } :
                       r == 1 ? new[] { 3, 8, 13, 18 } :
                                new[] { 1, 6, 11, 16 };

            case Role.RedSeven:
                // A single-entry array, so a caller indexing by position gets length 1 here.
                return new[] { 4 };

            case Role.BlueSeven:
                // Blue seven stops at 19 during Bonus and at 14 otherwise, whatever the reel.
                return (currentState == GameState.Bonus) ? new[] { 19 } : new[] { 14 };

            default:
                return null;
        }
    }
}
