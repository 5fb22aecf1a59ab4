/*
 * Checks the boot cinematics in debug builds only; a command-line flag selects the first launch or
 * the relaunch phase. For up to 60 real seconds while the cinematic is visible, it asserts that
 * controls are locked and damage is ignored. It saves one PNG frame of each clip once playback
 * passes frame 60. Afterwards it checks which clips appeared, the saved seen flag and the failure
 * and block states, then attempts a save and checks whether saving was allowed for that phase. It
 * logs one result line and, except on iPhone, quits with 0 or 2.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Video;

namespace Gluttony.Raid
{
    public sealed class RaidCinematicChecks:MonoBehaviour
    {
        /// <summary>
        /// Non-debug builds always get 0. If both flags are given, the initial flag wins.
        /// </summary>
        public static int TestPhase
        {get
            {
                if(!Debug.isDebugBuild)return 0;
                string[] args=Environment.GetCommandLineArgs();
                if(Array.IndexOf(args,"-cinematic-check-initial")>=0)return 1;
                if(Array.IndexOf(args,"-cinematic-check-reload")>=0)return 2;
                return 0;
            }
        }
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Install()
        {
            // Without a phase, no host is created and nothing in this class runs.
            if(TestPhase==0)return;
            GameObject host=new GameObject("Cinematic verification");
            host.AddComponent<RaidCinematicChecks>();
        }
        private IEnumerator Start()
        {
            yield return null;
            int phase=TestPhase;
            RaidPrototype world=FindFirstObjectByType<RaidPrototype>();
            bool logo=false;bool hero=false;bool pass=true;
            // iPhone writes into persistentDataPath; elsewhere "Artifacts" is resolved against the
            // working directory.
            string folder=Application.platform==RuntimePlatform.IPhonePlayer?
                Application.persistentDataPath:Path.GetFullPath("Artifacts");
            float start=Time.realtimeSinceStartup;
            // The 60-second real-time cap ends a stuck cinematic; the final !CinematicVisible
            // check then fails the run.
            while(world.CinematicVisible&&Time.realtimeSinceStartup-start<60f)
            {
                // Damage is called every frame and must return 0 each time.
                pass&=world.ControlsLocked&&world.Damage(100,null,false)==0;
                RaidCinematics playback=world.Cinematics;
                // Waiting for frame 60 captures a frame after playback has advanced; the flags
                // limit each clip to one capture.
                if(playback.CurrentFrame>=60)
                {
                    if(playback.CurrentClip=="StudioLogo"&&!logo)
                    {
                        logo=true;
                        // The flag is set before Capture, so a clip still counts as shown even if
                        // Capture returns without writing a file.
                        Capture(playback,Path.Combine(folder,"studio-logo-device.png"));
                    }
                    if(playback.CurrentClip=="HeroAwakening"&&!hero)
                    {
                        hero=true;
                        Capture(playback,Path.Combine(folder,"hero-awakening-device.png"));
                    }
                }
                yield return null;
            }
            // Requires the studio logo, the hero intro shown except on the relaunch (which restores
            // it as seen), no playback failure, no block, and the cinematic closed.
            pass&=logo&&hero==(phase!=2)&&world.Cinematics.HeroIntroSeen
                &&!world.Cinematics.PlaybackFailed&&!world.Security.Blocked
                &&!world.CinematicVisible;
            world.Security.Save();
            // The relaunch restores the home checkpoint, where saving is allowed; the initial launch
            // is expected to have the save refused at this point.
            pass&=(phase==2?world.Security.CanSaveNow:!world.Security.CanSaveNow);
            Debug.Log((pass?"CINEMATIC_RUNTIME_PASS ":"CINEMATIC_RUNTIME_FAIL ")+
                "phase="+phase+" logo="+logo+" hero="+hero+" saved_seen="+
                world.Cinematics.HeroIntroSeen);
            if(Application.platform!=RuntimePlatform.IPhonePlayer)
                Application.Quit(pass?0:2);
        }
        /// <summary>
        /// Blits the video texture into a temporary 960x540 render texture, reads it back as RGB24
        /// and writes a PNG. The previous active render texture is restored, and the temporary
        /// texture and image are released. Returns silently when there is no player or texture yet.
        /// </summary>
        private static void Capture(RaidCinematics cinematic,string path)
        {
            VideoPlayer player=cinematic.GetComponent<VideoPlayer>();
            if(player==null||player.texture==null)return;
            RenderTexture previous=RenderTexture.active;
            RenderTexture temporary=RenderTexture.GetTemporary(960,540,0);
            Graphics.Blit(player.texture,temporary);
            RenderTexture.active=temporary;
            Texture2D image=new Texture2D(960,540,TextureFormat.RGB24,false);
            image.ReadPixels(new Rect(0,0,960,540),0,0);image.Apply();
            File.WriteAllBytes(path,image.EncodeToPNG());
            RenderTexture.active=previous;RenderTexture.ReleaseTemporary(temporary);
            Destroy(image);
        }
    }
}
