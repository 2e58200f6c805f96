/*
 * Builds the procedural 3D look of actors from simulation state and attaches it to the scene.
 * SpawnActorNodes discards the previous figures, resets per-actor audio and animation state, then
 * builds one figure per actor and records it in _actorNodes by actor Id. The remaining helpers
 * hang meshes off a torso or head node passed in: coat trim, hunter adornments such as chains and
 * shrouds, faces, eyes and garment panels. Shared static caches (HunterFaceMaterials,
 * _funeralMantle) mean materials and meshes built once are reused by every later figure of the
 * same kind.
 */
using System;
using System.Collections.Generic;
using Godot;
using HorrorTag.Core;
namespace HorrorTag.Godot;
public partial class GameRoot
{
    /// <summary>
    /// For the two oilskin-style coats, adds mirrored lapels, a waist tab and three studs per side.
    /// The oil flag picks Gravedigger's browner palette and a lower tab (Y 0.216 versus 0.302), and
    /// adds an apron hem.
    /// </summary>
    private static void AddEarnedJacketTrim(Node3D torso, SurvivorCoat style)
    {
        // Saltworn and every coat other than the two oilskin-style coats are handed off. The code
        // below runs only for Gravedigger and NightPorter.
        if(style==SurvivorCoat.Saltworn){AddSaltwornCoat(torso);return;}
        if(style is not(SurvivorCoat.Gravedigger or SurvivorCoat.NightPorter)){AddWardrobeCoatTrim(torso,style);return;}
        bool oil=style==SurvivorCoat.Gravedigger;
        StandardMaterial3D trim=ClothMaterial(new Color(oil?"#4f3d2a":"#3c5260"),oil?0.74f:0.89f);
        StandardMaterial3D stud=MakeMaterial(new Color(oil?"#766148":"#6e7980"),0f,null,1f,0.58f,0.54f);
        // side is -1 or 1, so X offsets and the signed rotation terms mirror each piece across the
        // torso's centre.
        foreach(float side in new[]{-1f,1f})
        {
            AddPrimitive(torso,new BoxMesh{Size=new Vector3(0.065f,0.202f,0.024f)},new Vector3(side*0.065f,0.569f,-0.148f),trim,rotation:new Vector3(-0.36f,side*0.24f,-side*0.26f));
            AddPrimitive(torso,new BoxMesh{Size=new Vector3(0.102f,0.036f,0.019f)},new Vector3(side*0.108f,oil?0.216f:0.302f,-0.15f),trim,rotation:new Vector3(0f,-side*0.32f,-side*0.12f));
            // Three studs per side, six in all, running down each lapel.
            foreach(float studY in new[]{0.27f,0.39f,0.49f})
            {
                AddEllipsoid(torso,new Vector3(side*0.064f,studY,-0.155f),new Vector3(0.008f,0.008f,0.006f),stud);
            }
        }
        if(oil)
        {
            // Only Gravedigger gets this hem, reusing the coat's own colour so it reads as part of
            // the coat.
            AddSculpted(torso,"OilskinApronHem","oilskin-apron-hem",0.34f,[new(0f,0.265f,0.183f),
                new(0.37f,0.259f,0.183f),new(1f,0.244f,0.17f)],ClothMaterial(CoatColor(style),0.76f),
                new Vector3(0f,-0.25f,0.014f),0.018f,SculptShape.Coat);
        }
    }
    /// <summary>
    /// Routes each adornment to its builder; the switch has no default, so Classic and any value
    /// not listed adds nothing.
    /// </summary>
    private static void AddHunterAdornment(Node3D torso,Node3D head,HunterAdornment adornment)
    {
        switch(adornment)
        {
            case HunterAdornment.RustChains:
            // Both chain variants share one builder and differ only in metal tint.
            case HunterAdornment.OxidizedChains: AddRustChains(torso,adornment==HunterAdornment.OxidizedChains); break;
            case HunterAdornment.FuneralShroud: AddFuneralShroud(torso); break;
            case HunterAdornment.BrassMourningMask: AddBrassMourningMask(head); break;
            case HunterAdornment.IronCage: AddIronCage(head); break;
            case HunterAdornment.CinderCowl: AddCinderCowl(torso,head); break;
            case HunterAdornment.AntlerCrown: AddAntlerCrown(head); break;
            case HunterAdornment.BriarHarness: AddBriarHarness(torso); break;
            case HunterAdornment.BoneGorget: AddBoneGorget(torso); break;
        }
    }
    /// <summary>
    /// Samples two crossing chain drapes into link transforms, adds leather shoulder straps with
    /// metal knobs, then draws every link through a single MultiMesh that uses the shared metal
    /// material.
    /// </summary>
    private static void AddRustChains(Node3D torso,bool oxidized)
    {
        var metal=MakeMaterial(new Color(oxidized?"#577c78":"#685750"),0f,null,1f,0.68f,0.64f);
        var thong=ClothMaterial(new Color("#332822"),0.67f);
        var links=new List<Transform3D>();
        AddChainDrape(links,new Vector3(-0.180f,0.704f,-0.082f),new Vector3(-0.230f,0.503f,-0.187f),
            new Vector3(0.058f,0.183f,-0.229f),new Vector3(0.201f,0.302f,-0.128f));
        AddChainDrape(links,new Vector3(0.186f,0.673f,-0.086f),new Vector3(0.191f,0.495f,-0.194f),
            new Vector3(-0.019f,0.355f,-0.213f),new Vector3(-0.204f,0.418f,-0.119f));
        foreach(float side in new[]{-1f,1f})
        {
            AddPrimitive(torso,new BoxMesh{Size=new Vector3(0.053f,0.019f,0.184f)},
                new Vector3(side*0.177f,0.700f,-0.008f),thong,rotation:new Vector3(-0.22f,0f,-side*0.3f));
            AddEllipsoid(torso,new Vector3(side*0.177f,0.701f,-0.098f),new Vector3(0.019f,0.014f,0.015f),metal);
        }
        // The initializer assigns in written order, so TransformFormat is set while the instance
        // count is still zero; Godot rejects a format change once instances exist. The fixed
        // CustomAabb spans both drapes, so culling does not depend on computing bounds from the
        // instances.
        var multimesh=new MultiMesh{Mesh=ForgedChainLink,TransformFormat=MultiMesh.TransformFormatEnum.Transform3D,
            InstanceCount=links.Count,CustomAabb=new Aabb(new Vector3(-0.27f,0.19f,-0.26f),new Vector3(0.54f,0.58f,0.21f))};
        // InstanceCount is already set, so every index from 0 to links.Count-1 is valid here.
        for(int i=0;i<links.Count;i++)multimesh.SetInstanceTransform(i,links[i]);
        torso.AddChild(new MultiMeshInstance3D{Name="RustChains",Multimesh=multimesh,MaterialOverride=metal},false,Node.InternalMode.Disabled);
    }
    /// <summary>
    /// Walks a cubic Bezier through start, shoulder, sag and stop in 26 straight steps and places a
    /// link each time 0.043 units of path length have built up. remaining starts at 0.043, so on
    /// the first step the lerp fraction is 0 and the first link sits exactly at start. At most one
    /// link is placed per step, and any surplus length carries over in remaining.
    /// </summary>
    private static void AddChainDrape(List<Transform3D> links,Vector3 start,Vector3 shoulder,Vector3 sag,Vector3 stop)
    {
        Vector3 previous=start;
        float remaining=0.043f;
        for(int i=1;i<=26;i++)
        {
            float t=i/26f,u=1f-t;
            // Standard cubic Bernstein weights; at t=0 this is start and at t=1 it is stop.
            Vector3 point=start*(u*u*u)+shoulder*(3f*u*u*t)+sag*(3f*u*t*t)+stop*(t*t*t);
            Vector3 delta=point-previous;
            float length=delta.Length();
            if(remaining+length>=0.043f)
            {
                // Finds the point inside this step where accumulated length reaches 0.043, e.g.
                // remaining 0.03 and length 0.02 gives fraction 0.65.
                Vector3 center=previous.Lerp(point,(0.043f-remaining)/length);
                // Alternating roll by list parity twists neighbouring links against each other.
                // The list is shared between drapes, so the parity carries over from the first
                // drape into the second.
                float roll=(links.Count&1)==0?0.22f:1.39f;
                // LookingAt points local -Z at -delta, so the link's +Z axis runs along the chain;
                // the 1.12 Z scale then stretches each link along the chain direction.
                Basis basis=Basis.LookingAt(-delta,Vector3.Forward)*new Basis(Vector3.Back,roll);
                links.Add(new Transform3D(basis*Basis.Identity.Scaled(new Vector3(0.80f,0.87f,1.12f)),center));
                // Subtracting rather than resetting keeps the distance already travelled past the
                // new link, which the next line then extends.
                remaining-=0.043f;
            }
            remaining+=length;
            previous=point;
        }
    }
    /// <summary>
    /// Layers a sculpted shroud, a rippled mantle mesh and a thin collar binding. The mantle mesh
    /// is built on first use and then shared by every shroud.
    /// </summary>
    private static void AddFuneralShroud(Node3D torso)
    {
        var cloth=ClothMaterial(new Color("#887f70"),0.92f);
        AddSculpted(torso,"FuneralShroud","funeral-shroud",0.63f,
            [new(0f,0.280f,0.186f),new(0.190f,0.282f,0.192f),new(0.51f,0.309f,0.186f),
             new(0.74f,0.262f,0.159f),new(0.89f,0.171f,0.128f),new(1f,0.095f,0.102f)],
            cloth,new Vector3(0f,0.164f,0.019f),0.025f,SculptShape.Shroud);
        torso.AddChild(new MeshInstance3D{Name="FuneralMantle",MaterialOverride=cloth,
            Mesh=_funeralMantle??=BuildFuneralMantle()},false,Node.InternalMode.Disabled);
        var trim=ClothMaterial(new Color("#60574d"),0.92f);
        AddSculpted(torso,"ShroudBinding","shroud-binding",0.045f,
            [new(0f,0.107f,0.101f),new(0.280f,0.115f,0.107f),new(1f,0.103f,0.095f)],
            trim,new Vector3(0f,0.763f,0.017f),0.005f,SculptShape.Coat);
    }
    /// <summary>
    /// Builds a 10-by-25 vertex grid (250 vertices) into 9×24 quads, each split into two triangles,
    /// 432 triangles in all. u spans the width, with x running from -1 to 1, and y runs from the
    /// collar row up to the mantle row.
    /// </summary>
    private static ArrayMesh BuildFuneralMantle()
    {
        var tool=new SurfaceTool();
        tool.Begin(Mesh.PrimitiveType.Triangles);
        const int rows=9,columns=24;
        for(int row=0;row<=rows;row++)
        {
            for(int column=0;column<=columns;column++)
            {
                float y=row/(float)rows,u=column/(float)columns,x=u*2f-1f,shoulder=x*x;
                // shoulder is x squared, so the collar rises toward the edges; at x=±1 it gains
                // 0.143, and a small sine adds a ragged edge.
                float collarY=0.475f+shoulder*0.143f-x*0.044f+0.024f*MathF.Sin(u*51f);
                float mantleY=0.682f+0.113f*(1f-shoulder);
                // Two sine ripples give fold depth, damped by (1-0.63y) so the upper rows lie
                // flatter.
                float sagittal=((0.013f*MathF.Sin(u*39f+3f*y))+(0.007f*MathF.Sin(u*71f-y)))*(1f-y*0.63f);
                tool.SetUV(new Vector2(u,1f-y));
                // Width narrows from 0.277 at the collar row to 0.233 at the top row.
                tool.AddVertex(new Vector3(x*(0.277f-y*0.044f),Mathf.Lerp(collarY,mantleY,y),-0.177f+shoulder*0.091f+y*0.036f+sagittal));
            }
        }
        for(int row=0;row<rows;row++)for(int column=0;column<columns;column++)
        {
            // The stride 25 is columns+1 and must change if columns does. For example, cell (0,0)
            // uses vertices 0, 1, 25 and 1, 26, 25.
            int first=row*25+column,below=first+25;
            tool.AddIndex(first);tool.AddIndex(first+1);tool.AddIndex(below);
            tool.AddIndex(first+1);tool.AddIndex(below+1);tool.AddIndex(below);
        }
        // Normals are generated after indexing so that shared vertices get smoothed normals.
        tool.GenerateNormals();
        return tool.Commit();
    }
    /// <summary>
    /// Returns a frayed-hem offset that fades as (1-height)^6. At height 0 the raveling lies
    /// between -0.022 and 0.058; at height 0.5 it is scaled by 1/64.
    /// </summary>
    private static float ShroudHem(float angle,float height)
    {
        float raveling=0.018f+0.022f*MathF.Sin(angle*11f)+0.018f*MathF.Sin(angle*17f+1.13f);
        return raveling*MathF.Pow(1f-height,6f);
    }
    /// <summary>
    /// Rebuilds all actor figures; does nothing until a simulation exists.
    /// </summary>
    private void SpawnActorNodes()
    {
        if(_simulation==null)return;
        // QueueFree defers deletion, so old figures linger until frame end. Clearing the map first
        // lets the Add calls below reuse the same Ids without throwing.
        foreach(var node in _actorNodes.Values)node.QueueFree();
        _actorNodes.Clear();
        // Audio and animation state is reset before any new node exists, so hunter audio is only
        // attached to the freshly built figures.
        RefreshSpatialFootstepRoster(_simulation.State.Actors.Keys);
        ClearHunterAudio();
        ResetHunterAnimationPresentation();
        foreach(var actor in _simulation.State.Actors.Values)
        {
            // Haunted-team actors get the hunter body with their adornment; all others get the
            // survivor body with their full appearance.
            Node3D node=actor.Team==Team.Haunted?CreateHunterVisual(actor.HunterArchetype,actor.Appearance.HunterAdornment):CreateHiderVisual(actor.Appearance);
            AddChild(node);_actorNodes.Add(actor.Id,node);AttachHunterAudio(actor);
        }
    }
    /// <summary>
    /// A null archetype marks the figure as a survivor; AddFigureFace relies on this.
    /// </summary>
    private static Node3D CreateHiderVisual(PlayerAppearance appearance)
        => BuildGroundedFigure(null, appearance);
    /// <summary>
    /// Hunters get a fresh appearance carrying only the adornment, so any other appearance fields
    /// on the actor are not applied.
    /// </summary>
    private Node3D CreateHunterVisual(HunterArchetype archetype,HunterAdornment adornment=HunterAdornment.Classic)
        => BuildGroundedFigure(archetype,new PlayerAppearance{HunterAdornment=adornment});
    /// <summary>
    /// Unset options fall back to the mesh's Godot class name (e.g. "BoxMesh"), unit scale and zero
    /// Euler rotation in radians.
    /// </summary>
    private static MeshInstance3D AddPrimitive(Node3D parent,PrimitiveMesh mesh,Vector3 position,Material material,
        Vector3? scale=null,Vector3? rotation=null,string? name=null)
    {
        var instance=new MeshInstance3D{Name=name??mesh.GetClass(),Mesh=mesh,Position=position,MaterialOverride=material,
            Scale=scale??Vector3.One,Rotation=rotation??Vector3.Zero};
        parent.AddChild(instance);
        return instance;
    }
    /// <summary>
    /// Height equal to the diameter gives a full sphere rather than a capsule.
    /// </summary>
    private static SphereMesh LowPolySphere(float radius)=>new()
    {
        Radius=radius,Height=radius*2f,RadialSegments=32,Rings=16
    };
    /// <summary>
    /// Survivors get a textured face tinted with their colour. Hunters get an archetype-specific
    /// profile and cached material plus eyes, and Poltergeist also gets a cheek scar.
    /// </summary>
    private static void AddFigureFace(Node3D head,HunterArchetype? archetype,Color survivorTint)
    {
        if(archetype is not { } hunter)
        {
            AddSculpted(head,"Face","survivor-face",0.323f,HumanFaceProfile,MakeMaterial(survivorTint,0f,
                ResourceLoader.Load<Texture2D>("res://assets/textures/survivor-face.png"),1f,0.9f),FaceOrigin,0f,SculptShape.Face);
            return;
        }
        var (profile,faceShape,height)=HunterFaceShape(hunter);
        AddSculpted(head,"Face",$"hunter-face-{hunter}",height,profile,HunterFaceMaterial(hunter),FaceOrigin,0f,faceShape);
        AddHunterEyes(head,hunter);
        if(hunter==HunterArchetype.Poltergeist)AddPoltergeistCheek(head);
    }
    /// <summary>
    /// The default arm covers Caretaker and any other archetype not listed, using the human profile
    /// with the Mask shape.
    /// </summary>
    private static (Vector3[] Profile,SculptShape Shape,float Height) HunterFaceShape(HunterArchetype hunter)=>hunter switch
    {
        HunterArchetype.Wraith=>(WraithFaceProfile,SculptShape.WraithFace,0.333f),
        HunterArchetype.Poltergeist=>(PoltergeistFaceProfile,SculptShape.PoltergeistFace,0.324f),
        HunterArchetype.PorcelainDoll=>(DollFaceProfile,SculptShape.DollFace,0.335f),
        HunterArchetype.Mourner=>(MournerFaceProfile,SculptShape.MournerFace,0.349f),
        _=>(HumanFaceProfile,SculptShape.Mask,0.323f)
    };
    /// <summary>
    /// Builds each archetype's face material once and caches it, so every figure of that archetype
    /// shares it and any edit to it shows on all of them.
    /// </summary>
    private static StandardMaterial3D HunterFaceMaterial(HunterArchetype hunter)
    {
        if(HunterFaceMaterials.TryGetValue(hunter,out var existing))return existing;
        var (texture,colorName,roughness)=hunter switch
        {
            HunterArchetype.Caretaker=>("caretaker-mask","#c7b197",0.92f),
            HunterArchetype.Wraith=>("revenant-face","#bdc4ca",0.87f),
            HunterArchetype.Poltergeist=>("revenant-face","#9d8572",0.84f),
            HunterArchetype.PorcelainDoll=>("porcelain-face","#ded6bd",0.38f),
            _=>("revenant-face","#a3a2b2",0.93f)
        };
        var material=MakeMaterial(new Color(colorName),0f,ResourceLoader.Load<Texture2D>($"res://assets/textures/{texture}.png"),1f,roughness);
        // Only Caretaker gets a linen normal map, kept faint at 0.24.
        if(hunter==HunterArchetype.Caretaker)
        {
            material.NormalEnabled=true;
            material.NormalTexture=ResourceLoader.Load<Texture2D>("res://assets/polyhaven/rough_linen/normal.jpg");
            material.NormalScale=0.24f;
        }
        HunterFaceMaterials.Add(hunter,material);
        return material;
    }
    /// <summary>
    /// Builds each eye from a dark socket, a tinted white, a pupil and, except for Wraith, a black
    /// centre dot, layered front to back. For Caretaker, with scale 0.009, the socket measures
    /// 0.01107 by 0.008556.
    /// </summary>
    private static void AddHunterEyes(Node3D head,HunterArchetype hunter)
    {
        var (spacing,height,depth,scale,whiteColor,pupilColor)=hunter switch
        {
            HunterArchetype.Caretaker=>(0.057f,0.045f,-0.081f,0.009f,"#655c46","#332e22"),
            HunterArchetype.Wraith=>(0.048f,0.04f,-0.084f,0.011f,"#626764","#858783"),
            HunterArchetype.Poltergeist=>(0.056f,0.045f,-0.093f,0.010f,"#70685a","#4a4035"),
            HunterArchetype.PorcelainDoll=>(0.073f,0.05f,-0.086f,0.012f,"#483f38","#6e786f"),
            _=>(0.043f,0.051f,-0.081f,0.010f,"#7b777c","#3e3a45")
        };
        var eyeWhite=MakeMaterial(new Color(whiteColor),0f,null,1f,hunter==HunterArchetype.PorcelainDoll?0.19f:0.53f);
        var pupil=MakeMaterial(new Color(pupilColor),0f,null,1f,0.42f);
        foreach(float side in new[]{-1f,1f})
        {
            // Only Poltergeist's -X eye drops 0.008 and sinks 0.0052 toward the face, giving a
            // lopsided squint.
            float squint=hunter==HunterArchetype.Poltergeist&&side<0f?-0.008f:0f;
            var center=new Vector3(side*spacing,height+squint,depth+squint*0.65f);
            // The Z tilt sign flips for Mourner, angling its eyes the opposite way to the other
            // archetypes.
            var inward=new Vector3(0f,-side*0.25f,side*(hunter==HunterArchetype.Mourner?0.24f:-0.13f));
            float eyeHeight=hunter==HunterArchetype.PorcelainDoll?0.009f:0.0062f;
            AddCloseFacePiece(head,center+Vector3.Back*0.003f,new Vector3(scale*1.23f,eyeHeight*1.38f,0.0075f),FaceSocketFinish,inward);
            AddCloseFacePiece(head,center+Vector3.Forward*0.002f,new Vector3(scale,eyeHeight,0.0074f),eyeWhite,inward);
            float pupilSize=hunter==HunterArchetype.PorcelainDoll?0.0081f:0.0053f;
            // The pupil shifts slightly toward the centre line and forward so it sits in front of
            // the white.
            var gaze=center+new Vector3(-side*0.002f,0.0009f,-0.0069f);
            AddCloseFacePiece(head,gaze,new Vector3(pupilSize,pupilSize,0.0027f),pupil);
            if(hunter is not HunterArchetype.Wraith)AddCloseFacePiece(head,gaze+Vector3.Forward*0.0022f,new Vector3(0.0027f,0.0033f,0.0014f),BlackPupilFinish);
        }
    }
    private static void AddPoltergeistCheek(Node3D head)
    {
        var seam=MakeMaterial(new Color("#52423a"),0f,null,1f,0.96f);
        var commissure=MakeMaterial(new Color("#786252"),0f,null,1f,0.87f);
        AddCloseFacePiece(head,new Vector3(0.078f,-0.011f,-0.081f),new Vector3(0.009f,0.053f,0.006f),
            seam,new Vector3(0.1f,-0.49f,-0.46f));
        AddCloseFacePiece(head,new Vector3(0.072f,-0.007f,-0.086f),new Vector3(0.0035f,0.046f,0.0045f),
            commissure,new Vector3(0.11f,-0.42f,-0.46f));
    }
    /// <summary>
    /// Tiny facial details are hidden beyond HunterCloseDetailRange, with a 1-unit fade margin, and
    /// cast no shadows.
    /// </summary>
    private static MeshInstance3D AddCloseFacePiece(Node3D parent,Vector3 position,Vector3 scale,
        Material material,Vector3 rotation=default)
    {
        var piece=AddPrimitive(parent,FineFaceDetail,position,material,scale,rotation);
        piece.VisibilityRangeEnd=HunterCloseDetailRange;piece.VisibilityRangeEndMargin=1f;
        piece.CastShadow=GeometryInstance3D.ShadowCastingSetting.Off;
        return piece;
    }
    /// <summary>
    /// Covers the six face-type shapes; the coat and shroud shapes return false.
    /// </summary>
    private static bool IsFacialShape(SculptShape shape)=>shape is SculptShape.Face or SculptShape.Mask
        or SculptShape.WraithFace or SculptShape.PoltergeistFace or SculptShape.DollFace or SculptShape.MournerFace;
    /// <summary>
    /// Adds archetype-specific cloth strips; the Mourner veil attaches to the head so it follows
    /// head motion. Archetypes without a case get no extra layers.
    /// </summary>
    private static void AddHunterGarmentLayers(Node3D torso,Node3D head,HunterArchetype hunter)
    {
        switch(hunter)
        {
            case HunterArchetype.Caretaker:
                AddLiningPair(torso,"WorkcoatLapel",0.105f,0.691f,0.160f,0.344f,0.063f,0.032f,"#3f342a",0.007f);
                AddGarmentPanel(torso,new GarmentPanel("ApronBinding",
                    new Vector3(0.120f,0.320f,-0.194f),new Vector3(0.158f,-0.330f,-0.213f),
                    0.013f,0.016f,0.003f,0.008f),"#564232",0.006f,false);
                break;
            case HunterArchetype.Wraith:
                AddGarmentPanel(torso,new GarmentPanel("FrayedThroatWrap",
                    new Vector3(-0.163f,0.705f,-0.103f),new Vector3(0.014f,0.353f,-0.182f),
                    0.044f,0.061f,0.011f,0.034f),"#37393c",0.018f,false);
                AddGarmentPanel(torso,new GarmentPanel("TornWraithLining",
                    new Vector3(0.128f,0.625f,-0.134f),new Vector3(0.143f,0.053f,-0.191f),
                    0.048f,0.060f,0.009f,0.032f),"#292b32",0.026f,false);
                AddGarmentPanel(torso,new GarmentPanel("TornLeftShroud",
                    new Vector3(-0.173f,0.736f,0.064f),new Vector3(-0.285f,-0.450f,0.240f),
                    0.130f,0.076f,0.045f,0.19f),"#26282d",0.047f,true);
                AddGarmentPanel(torso,new GarmentPanel("TornRightShroud",
                    new Vector3(0.146f,0.722f,0.079f),new Vector3(0.320f,-0.290f,0.190f),
                    0.120f,0.084f,0.029f,0.240f),"#2e2d32",0.040f,true);
                break;
            case HunterArchetype.Poltergeist:
                AddGarmentPanel(torso,new GarmentPanel("AshCoveredMantle",
                    new Vector3(-0.171f,0.721f,-0.112f),new Vector3(0.059f,0.307f,-0.189f),
                    0.082f,0.063f,0.017f,0.052f),"#4f443b",0.010f,false);
                AddGarmentPanel(torso,new GarmentPanel("MendedWorkJacket",
                    new Vector3(0.143f,0.693f,-0.115f),new Vector3(0.114f,0.058f,-0.176f),
                    0.056f,0.041f,0.011f,0.026f),"#444c46",0.014f,false);
                break;
            case HunterArchetype.PorcelainDoll:
                AddLiningPair(torso,"PipedDressCollar",0.094f,0.704f,0.053f,0.472f,0.042f,0.024f,"#543735",0.005f);
                AddGarmentPanel(torso,new GarmentPanel("DressOverskirt",
                    new Vector3(-0.094f,0.046f,-0.165f),new Vector3(-0.111f,-0.400f,-0.232f),
                    0.084f,0.120f,0.017f,0.009f),"#51363a",0.013f,false);
                AddGarmentPanel(torso,new GarmentPanel("DressOverskirtRight",
                    new Vector3(0.094f,0.046f,-0.165f),new Vector3(0.111f,-0.400f,-0.232f),
                    0.084f,0.120f,0.017f,0.011f),"#503537",0.013f,false);
                break;
            case HunterArchetype.Mourner:
                AddLiningPair(torso,"DampMourningDrape",0.155f,0.703f,0.115f,-0.150f,0.062f,0.093f,"#37343e",0.025f);
                AddGarmentPanel(head,new GarmentPanel("VeilTrailingEdge",
                    new Vector3(-0.123f,0.078f,-0.005f),new Vector3(-0.147f,-0.268f,0.020f),
                    0.028f,0.050f,0.010f,0.027f),"#352e3b",0.018f,false);
                break;
        }
    }
    /// <summary>
    /// Mirrors one panel across X with fixed depths (-0.116 at the top to -0.179 at the end) and
    /// 0.012 thickness. The -1 side is suffixed "Left".
    /// </summary>
    private static void AddLiningPair(Node3D torso,string name,float topX,float topY,
        float endX,float endY,float topWidth,float endWidth,string tint,float sway)
    {
        foreach(float side in new[]{-1f,1f})
        {
            string suffix=side<0f?"Left":"Right";
            AddGarmentPanel(torso,new GarmentPanel(name+suffix,
                new Vector3(side*topX,topY,-0.116f),new Vector3(side*endX,endY,-0.179f),
                topWidth,endWidth,0.012f,0.012f),tint,sway,false);
        }
    }
}
