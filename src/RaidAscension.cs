/*
 * Runs the ascension sequence. Begin checks that progress allows an ascension and that the goddess
 * approved it, then either opens a three-way form choice or goes straight to the Transform
 * coroutine. Transform drives a 1.2 second white flash, applies the expedition change at its
 * midpoint and then types out a message. Advance first finishes the typing, then closes the
 * message and calls the callback stored by Begin. Initialize must run before Begin, because Begin
 * reads the world without a null check.
 */
using System;
using System.Collections;
using UnityEngine;
namespace Gluttony.Raid
{
    public sealed class RaidAscension : MonoBehaviour
    {
        /// <summary>
        /// Shown after a plain ascension (choice 0); the higher-form path builds its own text from
        /// the new form name.
        /// </summary>
        public const string Message="Твоё тело стало сильнее.\nТеперь тебе доступен рывок.\nТы можешь носить вещи. Открыты инвентарь и сбор ресурсов.";
        private RaidPrototype world;
        private readonly RaidTypewriter text=new RaidTypewriter();
        private Action completed;
        public bool Playing{get;private set;}
        public bool InfoVisible{get;private set;}
        public bool Choosing{get;private set;}
        /// <summary>
        /// Begin refuses to start while this is true, so a second sequence cannot overlap a running
        /// one.
        /// </summary>
        public bool Visible=>Playing||InfoVisible||Choosing;
        /// <summary>
        /// Alpha of the white overlay, from 0 to 1.
        /// </summary>
        public float Flash{get;private set;}
        /// <summary>
        /// 0 selects the basic ascension; 1 to 3 come from the choice buttons.
        /// </summary>
        private int choice;
        public void Initialize(RaidPrototype raid){world=raid;}
        public void Begin(Action next)
        {
            // On any of these early returns next is not stored, so that callback is never invoked.
            if(Visible||(!world.Progress.CanAscendGhoul&&!world.Progress.CanAscendHigher)||!world.Goddess.AscensionApproved)return;
            completed=next;choice=0;
            // A higher ascension takes precedence even when CanAscendGhoul is also true; Transform
            // then waits for Choose.
            if(world.Progress.CanAscendHigher){Choosing=true;return;}
            StartCoroutine(Transform());
        }
        private IEnumerator Transform()
        {
            Playing=true;bool changed=false;float elapsed=0f;
            while(elapsed<1.2f)
            {
                if(!world.Paused)
                {
                    elapsed+=Time.deltaTime;
                    // The sine arc peaks at the midpoint: elapsed 0.3 gives sin(0.25π) ≈ 0.71, 0.6
                    // gives 1, and 1.2 gives 0.
                    Flash=Mathf.Sin(Mathf.Clamp01(elapsed/1.2f)*Mathf.PI);
                    // changed latches, so the ascension is applied once, at the flash peak.
                    if(!changed&&elapsed>=.6f)
                    {
                        changed=choice>0?world.Expeditions.CompleteHigherAscension(choice):world.Expeditions.CompleteAscension();
                        // A refused change ends the sequence without the message, so the stored
                        // callback is not invoked.
                        if(!changed){Playing=false;Flash=0;yield break;}
                    }
                }
                // Time only advances while the world is unpaused, so a pause freezes the flash.
                yield return null;
            }
            Flash=0;Playing=false;InfoVisible=true;
            // FormName is read after the change has been applied.
            text.Begin(choice>0?"Вознесение завершено. Твоя новая форма — "+world.Progress.FormName+".":Message);
        }
        public bool Choose(int form)
        {
            // Returns false, starting nothing, when no choice is open, the form is outside 1 to 3,
            // or the world is paused.
            if(!Choosing||form<1||form>3||world.Paused)return false;
            choice=form;Choosing=false;StartCoroutine(Transform());return true;
        }
        public void Advance(){
            // The first press during typing only reveals the full text. The callback is copied and
            // cleared before it is invoked, so a Begin called from inside it can store a new
            // callback without losing it. The view is tilted to 53 degrees on X before that call.
            if(!InfoVisible||world.Paused)return;if(!text.Complete){text.Reveal();return;}InfoVisible=false;Action a=completed;completed=null;world.View.transform.rotation=Quaternion.Euler(53,0,0);a?.Invoke();
        }
        /// <summary>
        /// The Return key takes the same path as the Continue button.
        /// </summary>
        private void Update(){if(InfoVisible&&Input.GetKeyDown(KeyCode.Return))Advance();}
        private void OnGUI()
        {
            if(world!=null&&world.CinematicVisible)return;
            if(world!=null&&world.Security!=null&&world.Security.Visible)return;
            // Coordinates below are in a 1440x810 canvas scaled to the screen; the old matrix is
            // restored at the end.
            if(!Visible||world.Paused)return;Matrix4x4 old=GUI.matrix;GUI.matrix=Matrix4x4.Scale(new Vector3(Screen.width/1440f,Screen.height/810f,1));
            // Button i calls Choose(i+1), so the first button is form 1.
            if(Choosing){GUI.Box(new Rect(180,380,1080,270),"Вознесение · Выберите новую форму",new GUIStyle(GUI.skin.box){fontSize=27});string[] names={"Орк","Высший гуль","Низший тёмный эльф"};for(int i=0;i<3;i++)if(GUI.Button(new Rect(210+i*345,490,325,80),names[i],new GUIStyle(GUI.skin.button){fontSize=24}))Choose(i+1);}
            if(Playing){GUI.color=new Color(.9f,.96f,1,Flash);GUI.DrawTexture(new Rect(0,0,1440,810),Texture2D.whiteTexture);GUI.color=Color.white;}
            if(InfoVisible){GUI.color=new Color(.025f,.04f,.05f,.97f);GUI.DrawTexture(new Rect(160,450,1120,320),Texture2D.whiteTexture);GUI.color=Color.white;var skin=new GUIStyle(GUI.skin.label){fontSize=26,wordWrap=true};skin.normal.textColor=new Color(.94f,.91f,.8f);GUI.Label(new Rect(195,480,1050,170),text.VisibleText,skin);if(GUI.Button(new Rect(950,690,290,55),"Продолжить",new GUIStyle(GUI.skin.button){fontSize=23}))Advance();}GUI.matrix=old;
        }
    }
}
