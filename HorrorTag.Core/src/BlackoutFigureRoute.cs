/*
 * Routes that turn a 0–1 progress value into a position: the blackout figure moves in a straight
 * line, and the footstep route follows two legs joined at the threshold.
 */
using System.Numerics;
namespace HorrorTag.Core;
public readonly record struct BlackoutFigureRoute(int DoorId,int LightId,int Floor,Vector2 Reveal,Vector2 Retreat,Vector2 Facing)
{public Vector2 PointAt(float progress)=>Vector2.Lerp(Reveal,Retreat,Math.Clamp(progress,0,1));}
public readonly record struct FootstepAftermathRoute(int PropId,int DoorId,int Floor,Vector2 PropPosition,Vector2 Origin,Vector2 Threshold,Vector2 Approach)
{
 /// <summary>
 /// Progress is spread over the combined length of both legs. For example, legs of 3 and 1 at
 /// progress 0.5 give 2 units travelled, which is two thirds of the way to Threshold.
 /// </summary>
 public Vector2 PointAt(float progress){if(progress<=0)return Origin;if(progress>=1)return Approach;var a=Vector2.Distance(Origin,Threshold);var b=Vector2.Distance(Threshold,Approach);var travelled=progress*(a+b);return travelled<=a?Vector2.Lerp(Origin,Threshold,travelled/a):Vector2.Lerp(Threshold,Approach,(travelled-a)/b);}
}
