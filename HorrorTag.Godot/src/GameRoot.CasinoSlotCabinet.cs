/*
 * Draws the casino slot cabinet for the table view using immediate canvas calls. It paints a
 * wooden and iron body with a marquee, glass-fronted reels, a payline, a coin slot and a pull
 * lever, in back-to-front order. Reels and lever animate from the view's Rolling and Progress
 * state, and settled reels show the values in Reels. DrawSymbol draws each symbol around the
 * origin, so the canvas transform is moved to the reel centre first and reset afterwards;
 * DrawEllipse uses the same transform step.
 */
using Godot;
using HorrorTag.Core;
using System;

namespace HorrorTag.Godot
{
    // ---------------- CASINO ----------------
    public partial class GameRoot
    {
        private sealed partial class CasinoTableView : Control
        {
            private void DrawSlotCabinet()
            {
                // The drop shadow is painted first so the cabinet body covers its upper half.
                DrawEllipse(new Vector2(341,488),281,23,new Color(0,0,0,.52F));
                DrawStyleBox(_wood,new Rect2(77,55,534,423));DrawStyleBox(_iron,new Rect2(99,88,486,353));DrawStyleBox(_wood,new Rect2(115,29,452,107));
                // The grain texture is tinted and laid only over the marquee and the two side
                // posts, and only when WoodGrain is present.
                if(WoodGrain is{} g){var tone=new Color(.38F,.28F,.21F,.66F);DrawTextureRect(g,new Rect2(122,36,438,93),false,tone);DrawTextureRect(g,new Rect2(83,100,18,335),false,tone);DrawTextureRect(g,new Rect2(584,100,18,335),false,tone);}
                DrawLine(new Vector2(135,46),new Vector2(547,46),DarkBrass,3);DrawLine(new Vector2(135,116F),new Vector2(547,116F),Brass,1);
                DrawCentered("BLACKWOOD",new Vector2(341,79),29,BrightBrass);
                foreach(var side in new[]{-1F,1F}){var plate=new Vector2(341+side*178,82);DrawColoredPolygon([plate+Vector2.Left*8,plate+Vector2.Up*8,plate+Vector2.Right*8,plate+Vector2.Down*8],Brass);
                    Rivet(new Vector2(341+side*244,112),3.8F);Rivet(new Vector2(341+side*244,433),3.8F);}
                DrawStyleBox(_glass,new Rect2(113,144,460,184));
                for(int reel=0;reel<ReelCenters.Length;reel++){var center=ReelCenters[reel];DrawRect(new Rect2(center.X-67,155,134,162),new Color("#beaa83"));
                    DrawRect(new Rect2(center.X-67,155,134,26),new Color("#76624a"));DrawRect(new Rect2(center.X-67,291,134,26),new Color("#76624a"));
                    DrawLine(new Vector2(center.X-61,197),new Vector2(center.X+61,197),DarkBrass,1);DrawLine(new Vector2(center.X-61,270),new Vector2(center.X+61,270),DarkBrass,1);
                    // Reels stop in turn: reel 0 settles once Progress reaches .68, reel 1 at .80
                    // and reel 2 at .92. Later reels also cycle faster, so at Progress .5 reel 1
                    // has angle .5*29 = 14.5.
                    var spinning=Rolling&&Progress<.68F+.12F*reel;var angle=Progress*(26+reel*3);
                    // While spinning, the whole part of angle walks through Symbols, shifted by
                    // three per reel so reels show different faces. For angle 14.5 on reel 1 the
                    // index is (14+3) mod the symbol count.
                    var symbol=spinning?Symbols[((int)angle+reel*3)%Symbols.Length]:Reels[reel];
                    // The fractional part of angle maps to a vertical slide from -14.5 to +14.5
                    // pixels. Each symbol drifts down and snaps back when the index changes, and
                    // an angle of 14.5 gives offset 0.
                    var offset=spinning?((angle%1F)-.5F)*29:0F;
                    DrawSetTransform(center+Vector2.Down*offset);DrawSymbol(symbol,new Color("#372721"));
                    // Resetting the transform keeps the later reel frames and glass from
                    // inheriting the reel's shift.
                    DrawSetTransform(Vector2.Zero);
                    if(spinning)DrawLine(center+new Vector2(-54,-32),center+new Vector2(54,-14),new Color(.92F,.83F,.59F,.20F),4,true);}
                DrawLine(new Vector2(120,236),new Vector2(567,236),new Color(.53F,.24F,.18F,.30F),1.4F);
                DrawColoredPolygon([new Vector2(114,227),new Vector2(130,236),new Vector2(114,245)],BrightBrass);
                DrawColoredPolygon([new Vector2(572,227),new Vector2(556,236),new Vector2(572,245)],BrightBrass);
                DrawStyleBox(_glass,new Rect2(143,355,397,56));DrawRect(new Rect2(242,367,203,7),new Color("#0a0a09"));
                DrawLine(new Vector2(244,380),new Vector2(443,380),DarkBrass,2);Rivet(new Vector2(169,382),5);Rivet(new Vector2(513,382),5);
                DrawStyleBox(_wood,new Rect2(128,447,428,33));
                // The lever runs one half-sine during the first part of a roll. With Progress*2.4,
                // pull peaks at 1 when Progress is about .21 and is back near 0 at about .42.
                // Min(1,...) holds it there for the rest of the roll.
                var leverBase=new Vector2(596,291);var pull=Rolling?MathF.Sin(MathF.Min(1,Progress*2.4F)*MathF.PI):0;
                // At full pull the knob moves 13 pixels right and 130 down from its rest point.
                var leverTip=new Vector2(644+pull*13,172+pull*130);DrawCircle(leverBase,19,DarkBrass,true,-1,true);DrawCircle(leverBase,14,Brass,true,-1,true);
                DrawLine(leverBase,leverTip,DarkBrass,13,true);DrawLine(leverBase,leverTip,Brass,6,true);DrawCircle(leverTip,17,new Color("#381616"),true,-1,true);
                DrawCircle(leverTip+new Vector2(-3,-5),7,new Color("#823c31"),true,-1,true);DrawArc(leverTip,14.5F,-2.9F,-1.05F,12,new Color("#c47b54"),2,true);
            }
            private void DrawSymbol(CasinoSlotSymbol symbol, Color ink)
            {
                switch(symbol)
                {
                    case CasinoSlotSymbol.Bell:
                        DrawColoredPolygon([new(-26,15),new(-21,8),new(-17,-14),new(-9,-23),new(9,-23),new(17,-14),new(21,8),new(26,15)],ink);
                        DrawLine(new(-29,17),new(29,17),ink,5,true);
                        DrawCircle(new Vector2(0,23),5,ink,true,-1,true);
                        DrawArc(new(0,-24),6,MathF.PI,MathF.PI*2,13,ink,3,true);break;
                    case CasinoSlotSymbol.Key:
                        DrawArc(new(-15,-5),13,0,MathF.PI*2,24,ink,5,true);
                        DrawLine(new(-5,3),new(26,19),ink,5,true);DrawLine(new(16,7),new(7,21),ink,4,true);DrawLine(new(23,16),new(19,25),ink,4,true);break;
                    case CasinoSlotSymbol.Candle:
                        DrawRect(new Rect2(-9,-3,18,27),ink);DrawLine(new(-17,25),new(17,25),ink,4,true);
                        DrawColoredPolygon([new(0,-8),new(-7,-13),new(-6,-19),new(2,-28),new(7,-14),new(4,-9)],ink);
                        // A short stroke in the reel paper colour cuts a highlight into the solid
                        // candle body.
                        DrawLine(new(-3,0),new(-3,7),new Color("#beaa83"),2,true);break;
                    case CasinoSlotSymbol.Moon:
                        // The crescent is made by overdrawing an offset circle in the reel paper
                        // colour, so it only reads correctly on that background.
                        DrawCircle(new Vector2(-3,2),24,ink,true,-1,true);DrawCircle(new Vector2(7,-6),22,new Color("#beaa83"),true,-1,true);break;
                    case CasinoSlotSymbol.Eye:
                        DrawArc(new(0,14),29,-2.7F,-.44F,26,ink,4,true);DrawArc(new(0,-14),29,.44F,2.7F,26,ink,4,true);
                        DrawCircle(Vector2.Zero,10,ink,true,-1,true);DrawCircle(new Vector2(2,-3),2.4F,new Color("#beaa83"),true,-1,true);break;
                    case CasinoSlotSymbol.Skull:
                        DrawCircle(new Vector2(0,-6),23,ink,true,-1,true);DrawColoredPolygon([new(-16,6),new(-13,23),new(13,23),new(16,6)],ink);
                        var pupil=new Color("#beaa83");DrawCircle(new Vector2(-9,-4),7.5F,pupil,true,-1,true);DrawCircle(new Vector2(9,-4),7.5F,pupil,true,-1,true);
                        DrawColoredPolygon([new(-3,11),new(0,4),new(3,11)],pupil);DrawLine(new(-5,17),new(-5,24),pupil,2,true);DrawLine(new(5,17),new(5,24),pupil,2,true);break;
                }
            }
            private void DrawEllipse(Vector2 center,float radiusX,float radiusY,Color color)
            {
                // Scaling y by radiusY/radiusX squashes a circle of radius radiusX into the
                // ellipse. For example, 281 by 23 gives a y scale of about .082. The transform is
                // then reset for later draws.
                DrawSetTransform(center,0,new(1,radiusY/radiusX));DrawCircle(Vector2.Zero,radiusX,color,true,-1,true);DrawSetTransform(Vector2.Zero);
            }
        }
    }
}
