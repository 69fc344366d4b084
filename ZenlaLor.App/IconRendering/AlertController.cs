/*
 * Shows the active character beside the tray and plays animation steps for alerts, idle checks,
 * entrances and farewells. Each request goes through EnterStage, which builds a CharacterWindow
 * and SoundPlayer when needed, or through PlaySteps, which reuses the stage already shown. A 100
 * ms timer re-places the window for a short spell after it appears, and calls FinishAlert once the
 * step deadline passes, unless the stage is resting. Clicks come back through HandleClick and
 * right-click dismissals through ReturnToIdle.
 */
using ZenlaLor.App.Views;
using ZenlaLor.Core;
namespace IconRendering;
public sealed partial class AlertController
{
 /// <summary>
 /// quarantineAtAlert is the model's QuarantineCount when the alert began. activeKey holds the Id
 /// of the character on stage, so EnterStage can tell whether to reuse it.
 /// </summary>
 private readonly ShellController shell;private CharacterWindow? stage;private SoundPlayer? sounds;private bool resting;private bool dismissed;private bool farewell;private DateTime trayUpdateUntil,stepsDeadline;private int quarantineAtAlert;private readonly System.Windows.Threading.DispatcherTimer timer=new(){Interval=TimeSpan.FromMilliseconds(100)};private string activeKey=AppData.StringKeys.W();private static readonly AnimationStep introStep=new(AppData.StringKeys.J(),1),idleStep=new(AppData.StringKeys.M(),1),alertLoopStep=new(AppData.StringKeys.k(),0);
 public System.Windows.Forms.NotifyIcon? TrayIcon{get;set;}
 public ChromeWindow.POINT? LastTrayClick{get;set;}
 public bool OnStage{get;private set;}
 public bool AlertActive{get;private set;}
 public AlertController(ShellController shell){this.shell=shell;timer.Tick+=OnTimerTick;}
 private int Level=>shell.Model.AnimationLevel;
 private bool Few=>Level==2;
 /// <summary>
 /// Unmatched keys yield no steps, and the idle key does too at level 2. Levels other than 1 and 2
 /// take the default sequences. For example, at level 2 PlayIdleSteps gets an empty array, calls
 /// FinishAlert, and the character leaves.
 /// </summary>
 internal static AnimationStep[]StepsFor(string key,int level)=>key switch{_ when key==AppData.StringKeys.az()=>new AnimationStep[]{new(AppData.StringKeys.K(),1),alertLoopStep},_ when key==AppData.StringKeys.BA()=>level switch{1=>new AnimationStep[]{new(AppData.StringKeys.L(),1),idleStep},2=>new AnimationStep[]{new(AppData.StringKeys.L(),1)},_=>new AnimationStep[]{new(AppData.StringKeys.L(),1),new(AppData.StringKeys.l(),1),idleStep}},_ when key==AppData.StringKeys.Ba()=>new AnimationStep[]{new(AppData.StringKeys.BC(),0)},_ when key==AppData.StringKeys.BB()=>level switch{1=>new AnimationStep[]{idleStep},2=>System.Array.Empty<AnimationStep>(),_=>new AnimationStep[]{new(AppData.StringKeys.l(),1),idleStep}},_ when key==AppData.StringKeys.Bb()=>level==2?new AnimationStep[]{new(AppData.StringKeys.Bc(),1)}:new AnimationStep[]{new(AppData.StringKeys.Bc(),1),idleStep},_=>System.Array.Empty<AnimationStep>()};
 public bool TryRaiseAlert()
 {
  if(AlertActive)return true;
  // A dismissal lasts until EnterStage builds a new stage, so while the model is busy a dismissed
  // character is not raised again.
  if(dismissed&&shell.Model.Busy)return false;
  // The count is saved so that EndAlert can tell whether QuarantineCount grew during the alert.
  if(!EnterStage(TimeSpan.FromMinutes(10),StepsFor(AppData.StringKeys.az(),Level)))return false;AlertActive=true;quarantineAtAlert=shell.Model.QuarantineCount;return true;
 }
 /// <summary>
 /// If QuarantineCount rose, the follow-up steps play for twenty seconds; otherwise the alert
 /// finishes at once.
 /// </summary>
 public void EndAlert(){if(!AlertActive)return;AlertActive=false;if(shell.Model.QuarantineCount>quarantineAtAlert)PlaySteps(TimeSpan.FromSeconds(20),StepsFor(AppData.StringKeys.BA(),Level));else FinishAlert();}
 public bool TryStartIdleCheck()=>EnterStage(TimeSpan.FromMinutes(30),StepsFor(AppData.StringKeys.Ba(),Level));
 public void ExtendTrayUpdate()=>trayUpdateUntil=DateTime.UtcNow.AddMilliseconds(700);
 /// <summary>
 /// The model volume runs from 0 to 100, so 70 becomes 0.7; with character sound off, the volume is
 /// 0.
 /// </summary>
 public void ApplyVolume(){if(sounds is not null)sounds.Volume=shell.Model.CharacterSound?shell.Model.CharacterVolume/100d:0;}
 public void PlayIdleSteps(){if(!OnStage||AlertActive)return;var steps=StepsFor(AppData.StringKeys.BB(),Level);if(steps.Length==0)FinishAlert();else PlaySteps(TimeSpan.FromSeconds(20),steps);}
 /// <summary>
 /// The farewell flag keeps FinishAlert from sending the character away at level 2.
 /// </summary>
 public void RunFarewell(){if(OnStage)return;farewell=true;EnterStage(TimeSpan.FromSeconds(40),new AnimationStep[]{new(AppData.StringKeys.j(),1),new(AppData.StringKeys.K(),1),new(AppData.StringKeys.k(),2),new(AppData.StringKeys.L(),1),new(AppData.StringKeys.l(),1),idleStep});}
 public void PlayEnterSteps(){if(!OnStage)EnterStage(TimeSpan.FromSeconds(20),StepsFor(AppData.StringKeys.Bb(),Level));}
 /// <summary>
 /// Chooses the character the panel shows, when it can be chosen, and brings it on stage with its
 /// entrance.
 /// </summary>
 public void ChooseBrowsedCharacter(){var model=shell.Model;if(!model.A(model.BrowsedCharacter))return;model.ActiveCharacter=model.BrowsedCharacter;ResetStage();PlayEnterSteps();}
 /// <summary>
 /// The characters are chosen in the panel, which opens beside the tray.
 /// </summary>
 public void OpenCharacterPanel()=>shell.ShowPanel(LastTrayClick);
 public void FinishAlert()
 {
  // A resting stage is left alone, so the idle pose set by ReturnToIdle is not cut short.
  AlertActive=false;if(!OnStage||resting)return;
  if(Few&&!farewell)LeaveStage();else PlaySteps(TimeSpan.FromSeconds(10),idleStep);
 }
 public void ReturnToIdle()
 {
  AlertActive=false;if(stage is null||!OnStage||stage.View.CurrentClip==idleStep.Clip)return;
  // Resting keeps the timer from calling FinishAlert, so the idle clip stays until another call
  // plays steps or leaves the stage.
  dismissed=true;if(Few){LeaveStage();return;}resting=true;stepsDeadline=DateTime.UtcNow+TimeSpan.FromSeconds(15);stage.View.Play(new AnimationStep[]{idleStep});
 }
 private void LeaveStage()
 {
  // The window is hidden and the state cleared at once. Closing the window and disposing its
  // sounds wait for ApplicationIdle, and the locals keep those objects apart from any stage built
  // meanwhile.
  if(stage is null)return;stage.Hide();stage.View.Stop();OnStage=false;AlertActive=false;resting=false;farewell=false;timer.Stop();var closing=stage;var players=sounds;stage=null;sounds=null;activeKey=AppData.StringKeys.W();closing.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle,()=>{closing.Close();players?.Dispose();IdleCollector.RunWhenIdle(()=>!OnStage);});
 }
 public void ResetStage(){timer.Stop();stage?.Close();stage=null;sounds?.Dispose();sounds=null;OnStage=false;AlertActive=false;}
 /// <summary>
 /// Plays the steps on stage; a new stage shows the active character beside the tray and opens with
 /// the intro. Refused when the steps are empty, the user is busy with a full-screen or presentation
 /// app, or the active entry has no character.
 /// </summary>
 private bool EnterStage(TimeSpan timeout,AnimationStep[] steps)
 {
  // With the same character already on stage, the steps continue there without the intro.
  var entry=shell.Model.ActiveCharacter;if(OnStage&&activeKey==entry.Id){PlaySteps(timeout,steps);return true;}
  if(steps.Length==0||CharacterWindow.IsUserBusy()||CharacterLookup.GetSheet(entry) is not { } pack)return false;
  // A different character on stage is replaced; a dismissal counts until the next stage.
  ResetStage();var players=new SoundPlayer(entry.Id);players.PreloadClips(pack);stage=new CharacterWindow(pack);sounds=players;ApplyVolume();stage.View.CueReached+=cue=>players.PlayScaled(cue.Sound,cue.Volume);stage.Clicked+=HandleClick;stage.Dismissed+=ReturnToIdle;activeKey=entry.Id;OnStage=true;dismissed=false;
  // Placement runs before Show, so the window, built off-screen, appears in place.
  ExtendTrayUpdate();UpdatePlacement();stage.Show();timer.Start();PlaySteps(timeout,[introStep,..steps]);return true;
 }
 private void PlaySteps(TimeSpan timeout,params AnimationStep[] steps)
 {
  if(stage is null||!OnStage)return;
  // A lone idle step marks the stage as resting. For example, FinishAlert's ten-second idle step
  // sets resting, and the timer then ignores the deadline.
  resting=steps.Length==1&&steps[0].Clip==idleStep.Clip;
  stepsDeadline=DateTime.UtcNow+timeout+TimeSpan.FromSeconds(5);
  stage.View.PlayContinuing(steps);
 }
 /// <summary>
 /// A left click during the idle clip sends the character away; during any other clip it finishes
 /// the alert.
 /// </summary>
 private void HandleClick(){if(stage is null)return;if(stage.View.CurrentClip==idleStep.Clip)LeaveStage();else FinishAlert();}
 private void UpdatePlacement()
 {
  if(stage is null)return;
  var bounds=System.Windows.Application.Current.Windows.OfType<ChromeWindow>().Where(window=>window.IsVisible&&window.WindowState!=System.Windows.WindowState.Minimized).Select(window=>window.GetWindowBounds());
  stage.PlaceNearTray(TrayIcon,LastTrayClick,bounds);
 }
 private void OnTimerTick(object? sender,EventArgs e)
 {
  if(!OnStage){timer.Stop();return;}
  if(DateTime.UtcNow<trayUpdateUntil)UpdatePlacement();
  if(DateTime.UtcNow>stepsDeadline&&!resting)FinishAlert();
 }
}
