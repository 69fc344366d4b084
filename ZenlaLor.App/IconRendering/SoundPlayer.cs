/*
 * Plays each character's cue sounds from a per-character folder under the application directory. A
 * cache holds one MediaPlayer per sound name, with null for any that is missing or failed. The
 * Cues, Opened and Ended counters track plays and media events.
 */
using System.IO;
using System.Windows.Media;
using ZenlaLor.Core;
namespace IconRendering;
internal sealed class SoundPlayer:IDisposable
{
 private readonly string folder;private readonly Dictionary<string,MediaPlayer?>players=new();private double volume=.7;
 public double Volume{get=>volume;set=>volume=value;}
 public int Cues{get;private set;}
 public int Opened{get;private set;}
 public int Ended{get;private set;}
 public SoundPlayer(string character)=>folder=Path.Combine(AppContext.BaseDirectory,AppData.StringKeys.U(),AppData.StringKeys.BD(),character);
 public int PreloadClips(SpriteSheet pack)
 {
  // The distinct sound names across every cue of every clip are loaded ahead of playback.
  var names=pack.Clips.Values.SelectMany(clip=>clip.Cues).Select(cue=>cue.Sound).Distinct().ToList();
  foreach(var name in names)GetPlayer(name);
  return names.Count;
 }
 public void PlayCueSounds(IEnumerable<Cue>cues)
 {
  // With volume at zero nothing is loaded; otherwise each distinct sound plays once at its cue's level.
  if(Volume<=0)return;
  foreach(var cue in cues.DistinctBy(cue=>cue.Sound).ToList())PlayClip(cue.Sound,Volume*cue.Volume);
 }
 public void PlayScaled(string sound,double scale)
 {
  // Cues counts every request, even muted ones.
  Cues++;
  if(Volume>0)PlayClip(sound,Volume*scale);
 }
 internal void PlayClip(string sound,double level)
 {
  var player=GetPlayer(sound);if(player is null)return;
  // Stopping first restarts a sound already playing; 0.7 × 1.5 = 1.05 is clamped to 1.
  player.Stop();player.Volume=Math.Clamp(level,0,1);player.Play();
 }
 public void StopAll(){foreach(var player in players.Values)player?.Stop();}
 private MediaPlayer?GetPlayer(string name)
 {
  // Cached nulls keep missing files from being checked again.
  if(players.TryGetValue(name,out var player))return player;var path=Path.Combine(folder,name+AppData.StringKeys.Bd());
  // A failed media load closes the player and replaces the cache entry with null after the fact.
  if(File.Exists(path))try{player=new MediaPlayer();player.MediaOpened+=(_,_)=>Opened++;player.MediaEnded+=(_,_)=>Ended++;player.MediaFailed+=(sender,_)=>{players[name]=null;((MediaPlayer)sender!).Close();};player.Open(new Uri(path));}catch(Exception ex)when(ex is InvalidOperationException or NotSupportedException or UriFormatException or System.Runtime.InteropServices.COMException){player=null;}
  players[name]=player;return player;
 }
 public void Dispose(){foreach(var player in players.Values)player?.Close();players.Clear();}
}
