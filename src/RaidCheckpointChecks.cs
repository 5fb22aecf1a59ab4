/*
 * Runs a device check of checkpoint rollback, only when RaidMobileChecks.CheckpointRaid is set. It
 * waits for the cinematic to close, captures a checkpoint at home, starts the first expedition,
 * kills four enemies, and checks the reward feed before and after it expires. It then levels the
 * player to at least 31 and tries to save away from home. After a scene reload it passes only if
 * the restored progress equals the checkpoint. It logs pass and fail tokens and, except on iPhone,
 * quits with exit code 0 or 2.
 */
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Gluttony.Raid
{
    public sealed class RaidCheckpointChecks:MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Install()
        {
            if(!RaidMobileChecks.CheckpointRaid)return;
            GameObject host=new GameObject("Peaceful checkpoint verification");
            host.AddComponent<RaidCheckpointChecks>();
        }
        private IEnumerator Start()
        {
            // Keeps this coroutine running across the scene reload further down.
            DontDestroyOnLoad(gameObject);
            RaidPrototype world=FindFirstObjectByType<RaidPrototype>();
            while(world.CinematicVisible)yield return null;
            // The checkpoint must be taken at home, where saving is allowed.
            bool pass=world.Opening.AtHome&&world.Security.CanSaveNow;
            RaidSessionData checkpoint=world.Security.Capture();
            pass&=world.Expeditions.Begin(world.Expeditions.Offers[0].Id);
            // All enemies are disabled, then the first four are hit for a huge amount, so the list
            // must hold at least four.
            foreach(RaidEnemy enemy in world.Enemies)enemy.enabled=false;
            for(int i=0;i<4;i++)world.Enemies[i].Hit(100000000,true);
            RaidHud playerHud=world.GetComponent<RaidHud>();
            // Exactly three reward messages are expected right after the kills.
            bool rewardFeed=playerHud.Rewards.Messages(Time.unscaledTime).Length==3;
            yield return new WaitForSeconds(.2f);
            // iPhone gets a bare file name; other platforms get a full path under
            // persistentDataPath.
            ScreenCapture.CaptureScreenshot(Application.platform==RuntimePlatform.IPhonePlayer?
                "reward-feed-device.png":Path.Combine(Application.persistentDataPath,"reward-feed-device.png"));
            yield return new WaitForSeconds(2.1f);
            // After about 2.3 seconds in total, the feed must be empty.
            rewardFeed&=playerHud.Rewards.Messages(Time.unscaledTime).Length==0;
            Debug.Log(rewardFeed?"REWARD_FEED_DEVICE_PASS":"REWARD_FEED_DEVICE_FAIL");
            pass&=rewardFeed;
            // Starting at level 5 gives a target of max(31, 6) = 31; starting at 40 gives 41, so
            // at least one level-up always happens.
            int startLevel=world.Progress.Level;int target=Mathf.Max(31,startLevel+1);
            while(world.Progress.Level<target)
                world.Progress.Absorb(world.Progress.RequiredExperience-world.Progress.Experience,0,0,0,0);
            world.RestoreHealth();
            // Also fails if any protected value reported an inconsistency during the leveling.
            bool limit=world.Progress.Level>=31&&!RaidDataGuard.Tampered;
            Debug.Log(limit?"UNLIMITED_LEVEL_DEVICE_PASS":"UNLIMITED_LEVEL_DEVICE_FAIL");
            pass&=limit;
            // Away from home with new kills, saving must be refused; the reload then confirms that
            // the Save call did not replace the checkpoint.
            pass&=!world.Security.CanSaveNow&&world.Progress.Kills>checkpoint.player.kills;
            world.Security.Save();
            yield return SceneManager.LoadSceneAsync(SceneManager.GetActiveScene().buildIndex);
            yield return null;
            world=FindFirstObjectByType<RaidPrototype>();
            while(world.CinematicVisible)yield return null;
            // Strength is compared against hundredths divided by 100 when fractionalStats is 1,
            // and against the whole strength field otherwise.
            pass&=world.Opening.AtHome&&world.Progress.Level==checkpoint.player.level
                &&world.Progress.Kills==checkpoint.player.kills
                &&world.Progress.AbsorbedStrength==
                    (checkpoint.player.fractionalStats==1?
                        checkpoint.player.strengthHundredths/100f:checkpoint.player.strength)
                &&world.Progress.Experience==checkpoint.player.xp
                &&!world.Security.Blocked;
            Debug.Log(pass?"PEACEFUL_CHECKPOINT_RAID_ROLLBACK_PASS":
                "PEACEFUL_CHECKPOINT_RAID_ROLLBACK_FAIL");
            Destroy(gameObject);
            if(Application.platform!=RuntimePlatform.IPhonePlayer)Application.Quit(pass?0:2);
        }
    }
}
