/*
 * Plays the boot cinematics through a VideoPlayer added at runtime. BeginBoot starts Sequence
 * once, unless gameplay checks or some debug smoke-test flags are present. Sequence covers the
 * screen, clears input, plays the studio logo once per process, runs the update check, and plays
 * the hero intro when NeedsHeroIntro allows, then destroys the player. Play waits for the clip to
 * end, an error, or a timeout that Prepared stretches to the clip length plus 15 seconds;
 * background time is not counted. The hero clip's first frame marks the intro seen and saves, and
 * RestoreSeen sets the flag again on a later load.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Video;

namespace Gluttony.Raid
{
    public sealed class RaidCinematics:MonoBehaviour
    {
        private RaidPrototype world;
        /// <summary>
        /// Holds 1 once the hero intro has been seen and 0 otherwise.
        /// </summary>
        private readonly RaidProtectedInt heroSeen=new RaidProtectedInt();
        private VideoPlayer player;
        /// <summary>
        /// Static, so it survives scene reloads within the process and the logo plays at most once
        /// per launch.
        /// </summary>
        private static bool studioShown;
        private bool ended;
        private bool failed;
        private bool heroClip;
        /// <summary>
        /// Set by OnApplicationPause; it stops the timeout clock and delays starting a prepared
        /// clip.
        /// </summary>
        private bool background;
        /// <summary>
        /// Keeps BeginBoot from starting Sequence twice.
        /// </summary>
        private bool started;
        private float elapsed;
        private float limit;
        public bool Visible{get;private set;}
        public bool HeroIntroSeen=>heroSeen.Value==1;
        public bool PlaybackFailed{get;private set;}
        public string CurrentClip{get;private set;}
        public long CurrentFrame=>player!=null?player.frame:-1;
        public void Initialize(RaidPrototype raid)
        {
            world=raid;
        }
        public void RestoreSeen(bool seen)
        {
            heroSeen.Value=seen?1:0;
        }
        /// <summary>
        /// The hero intro plays only on an unseen, unblocked save still awakening at the start of
        /// the opening, without the club.
        /// </summary>
        public static bool NeedsHeroIntro(bool seen,OpeningStage stage,bool hasClub,bool blocked)
        {
            return !seen&&stage==OpeningStage.Awakening&&!hasClub&&!blocked;
        }
        public void BeginBoot()
        {
            // A missing Opening returns before started is set, so a later call can still begin.
            if(started||world.Opening==null||RaidMobileChecks.Gameplay)return;
            started=true;
            string[] args=Environment.GetCommandLineArgs();
            // started is already true here, so a run skipped by these debug flags never plays
            // later.
            if(Debug.isDebugBuild)
                if(Array.IndexOf(args,"-opening-smoke-test")>=0|| 
                    Array.IndexOf(args,"-raid-smoke-test")>=0|| Array.IndexOf(args,"-profile-smoke-test")>=0||Array.IndexOf(args,"-test-level-10")>=0)
                    return;
            StartCoroutine(Sequence());
        }
        private IEnumerator Sequence()
        {
            Visible=true;
            // Clears input so nothing held before the cinematic carries into it.
            world.MoveInput=Vector2.zero;world.AttackHeld=false;
            world.DodgeRequested=false;world.SkillRequested=false;
            if(!studioShown)
            {
                studioShown=true;
                yield return Play("StudioLogo",false);
            }
            RaidUpdates updater=gameObject.GetComponent<RaidUpdates>();
            // Reuses an existing RaidUpdates component rather than adding a second one.
            if(updater==null)updater=gameObject.AddComponent<RaidUpdates>();
            yield return updater.CheckAtBoot();
            // Evaluated after the update check, with the blocked state at that moment.
            if(NeedsHeroIntro(HeroIntroSeen,world.Opening.Stage,world.Opening.HasClub,
                world.Security.Blocked))
                yield return Play("HeroAwakening",true);
            Visible=false;CurrentClip=null;
            // Destroying the player makes the next Play build a fresh one and register its
            // handlers again.
            if(player!=null){player.Stop();Destroy(player);player=null;}
            Debug.Log("CINEMATICS_FINISHED hero_seen="+HeroIntroSeen);
        }
        private IEnumerator Play(string name,bool hero)
        {
            // These reset for each clip, but PlaybackFailed is never cleared, so one failure stays
            // reported.
            CurrentClip=name;heroClip=hero;ended=false;failed=false;
            // The initial 20 seconds bound the preparation; Prepared replaces this once the length
            // is known.
            elapsed=0f;limit=20f;
            if(player==null)
            {
                player=gameObject.AddComponent<VideoPlayer>();
                player.playOnAwake=false;player.isLooping=false;
                player.renderMode=VideoRenderMode.APIOnly;
                player.audioOutputMode=VideoAudioOutputMode.Direct;
                player.waitForFirstFrame=true;player.skipOnDrop=false;
                player.prepareCompleted+=Prepared;
                player.loopPointReached+=Finished;player.errorReceived+=Error;
                player.frameReady+=FirstFrame;
            }
            player.Stop();
            player.source=VideoSource.Url;
            player.url=Application.streamingAssetsPath+"/Cinematics/"+name+".mp4";
            player.sendFrameReadyEvents=true;
            player.Prepare();
            Debug.Log("CINEMATIC_PREPARING "+name);
            while(!ended)
            {
                // Each frame adds at most 0.25 s, so a 3-second hitch counts as 0.25.
                if(!background)elapsed+=Mathf.Min(Time.unscaledDeltaTime,.25f);
                // Error also sets ended; the break just leaves the loop at once.
                if(elapsed>limit){Error(player,"Playback timeout");break;}
                yield return null;
            }
            player.Stop();
            Debug.Log((failed?"CINEMATIC_FAILED ":"CINEMATIC_COMPLETED ")+name);
        }
        private void Prepared(VideoPlayer source)
        {
            // An 8-second clip gets max(20, 23) = 23 seconds and a 2-second clip gets 20;
            // resetting elapsed keeps preparation time out of the budget.
            elapsed=0f;limit=Mathf.Max(20f,(float)source.length+15f);
            // In background the clip is not started here; OnApplicationPause plays it on resume,
            // since it is prepared by then.
            if(!background)source.Play();
            Debug.Log("CINEMATIC_PREPARED "+CurrentClip+" width="+source.width+" height="+source.height
                +" seconds="+source.length);
        }
        private void FirstFrame(VideoPlayer source,long frame)
        {
            // Frame events are turned off after the first, so this handler runs once per Play
            // call, which turns them on again.
            source.sendFrameReadyEvents=false;
            Debug.Log("CINEMATIC_FIRST_FRAME "+CurrentClip);
            // The seen flag is saved at the first frame, not at the end, so quitting mid-clip
            // still counts the intro as seen.
            if(heroClip&&!HeroIntroSeen){heroSeen.Value=1;
                world.Security.Save();
            }
        }
        private void Finished(VideoPlayer source){ended=true;}
        private void Error(VideoPlayer source,string reason){PlaybackFailed=true;failed=true;ended=true;
            Debug.LogWarning("CINEMATIC_ERROR "+CurrentClip+" "+reason);}
        private void OnApplicationPause(bool paused)
        {
            background=paused;
            // Only a visible, prepared player is paused or resumed.
            if(player==null||!Visible||!player.isPrepared)return;
            if(paused)player.Pause();else player.Play();
        }
        private void OnGUI()
        {
            if(!Visible)return;Matrix4x4 oldM=GUI.matrix;Color old=GUI.color;int oldDepth=GUI.depth;
            // Identity matrix and depth -1000 draw this above other OnGUI content; the black fill
            // letterboxes the ScaleToFit frame.
            GUI.matrix=Matrix4x4.identity;GUI.depth=-1000;GUI.color=Color.black;
            GUI.DrawTexture(new Rect(0,0,Screen.width,Screen.height),Texture2D.whiteTexture);GUI.color=Color.white;
            if(player!=null&&player.texture!=null)
                GUI.DrawTexture(new Rect(0,0,Screen.width,Screen.height),
                    player.texture,ScaleMode.ScaleToFit,false);
            // Restores the GUI state captured at the start of this method.
            GUI.matrix=oldM;GUI.color=old;GUI.depth=oldDepth;
        }
        private void OnDestroy(){if(player!=null)player.Stop();}
    }
}
