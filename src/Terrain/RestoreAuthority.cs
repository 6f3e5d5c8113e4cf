/*
 * Adds two custom terrain operations, Restore Terrain and Super Flat, by patching the native
 * terrain-operation path with Harmony. On Awake, a placed restore or Super Flat piece gets
 * level-only settings. Serialization appends a protocol tag and the radius, and deserialization
 * checks both, builds fresh settings and tags them in a weak table. On the terrain owner,
 * InternalDoOperation prefixes find that tag and run their own edit in place of the native one.
 * Restore clears the deltas inside the radius and rereads paint; Super Flat records a per-vertex
 * mask in the ZDO, which ApplyToHeightmap patches use to pin heights after every rebuild.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using FenmeNia.TerrainAdjuster.Pieces;
using FenmeNia.TerrainAdjuster.Config;
using FenmeNia.TerrainAdjuster.Utilities;
using HarmonyLib;
using UnityEngine;

namespace FenmeNia.TerrainAdjuster.Terrain
{
    internal static class RadiusMath
    {
        /// <summary>
        /// Cleans the bounds before clamping, so broken config values still give a usable range.
        /// For example, Clamp(25, 2, 10) returns 10, and Clamp(5, 0, NaN) becomes bounds 0.1..20
        /// and returns 5.
        /// </summary>
        internal static float Clamp(float value,float minimum,float maximum)
        {
            if(float.IsNaN(minimum)||float.IsInfinity(minimum))minimum=1f;
            if(float.IsNaN(maximum)||float.IsInfinity(maximum))maximum=20f;
            minimum=Math.Max(.1f,minimum);
            // An inverted range collapses onto the minimum, so Clamp(x, 8, 3) always returns 8.
            maximum=Math.Max(minimum,maximum);
            if(float.IsNaN(value)||float.IsInfinity(value))value=minimum;
            return Math.Max(minimum,Math.Min(maximum,value));
        }
    }

    internal static class RestoreGrid
    {
        /// <summary>
        /// Returns flat indices (y*(width+1)+x) of every vertex on the (width+1)² grid whose XZ
        /// distance to the center is at most radius. For example, with width 64, scale 1, origin
        /// -32 and center 0,0, radius 1 selects vertex 32,32 (index 2112) and its four neighbours
        /// at exactly 1 m.
        /// </summary>
        internal static List<int> Select(int width,float scale,float originX,float originZ,float centerX,float centerZ,float radius)
        {
            // The 1..20 radius range matches the bound that both RPC readers enforce before
            // clamping.
            if(width<1||width>1024||!Finite(scale)||scale<=0f||!Finite(radius)||radius<1f||radius>20f||!Finite(originX)||!Finite(originZ)||!Finite(centerX)||!Finite(centerZ))throw new ArgumentException("Invalid restore grid or radius.");
            var result=new List<int>();int stride=width+1;
            for(int y=0;y<=width;y++)for(int x=0;x<=width;x++)
            {
                float dx=originX+x*scale-centerX,dz=originZ+y*scale-centerZ;
                if(dx*dx+dz*dz<=radius*radius)result.Add(y*stride+x);
            }
            return result;
        }

        /// <summary>
        /// Checks every array length and every index before writing anything, so a bad call throws
        /// without partly clearing the grid.
        /// </summary>
        internal static void Clear(List<int> indices,float[] level,float[] smooth,bool[] height,bool[] paint,bool[] flatMask,out int heights,out int paints)
        {
            int count=level.Length;
            if(smooth.Length!=count||height.Length!=count||paint.Length!=count||flatMask!=null&&flatMask.Length!=count)throw new ArgumentException("Restore array mismatch.");
            // The heights and paints counts only cover indices that held some height or paint
            // state. A duplicate index counts once, because its first visit already cleared it.
            foreach(int i in indices)if(i<0||i>=count)throw new ArgumentOutOfRangeException(nameof(indices));
            heights=paints=0;
            foreach(int index in indices)
            {
                // A vertex counts as height-modified if it has any flag or delta, or if the Super
                // Flat mask pins it.
                if(height[index]||level[index]!=0f||smooth[index]!=0f||(flatMask!=null&&flatMask[index]))heights++;
                if(paint[index])paints++;
                level[index]=smooth[index]=0f;height[index]=paint[index]=false;
                if(flatMask!=null)flatMask[index]=false;
            }
        }

        private static bool Finite(float value)=>!float.IsNaN(value)&&!float.IsInfinity(value);
    }

    [HarmonyPatch]
    internal static class RestoreTerrainExecution
    {
        private static readonly int FlatMaskKey=SuperFlatTerrain.MaskKey;
        /// <summary>
        /// Gives direct access to the Heightmap's private build data, which holds the generated
        /// base heights and base paint mask that restoring falls back to.
        /// </summary>
        private static readonly AccessTools.FieldRef<Heightmap,HeightmapBuilder.HMBuildData> BuildData=AccessTools.FieldRefAccess<Heightmap,HeightmapBuilder.HMBuildData>("m_buildData");

        [HarmonyPrefix][HarmonyPatch(typeof(TerrainComp),"InternalDoOperation")]
        private static bool Apply([SuppressMessage("Style","IDE1006:Naming Styles",Justification="Valheim internal state")]TerrainOp.Settings modifier,Vector3 pos,[SuppressMessage("Style","IDE1006:Naming Styles",Justification="Valheim internal state")]Heightmap ___m_hmap,[SuppressMessage("Style","IDE1006:Naming Styles",Justification="Valheim internal state")]ZNetView ___m_nview,[SuppressMessage("Style","IDE1006:Naming Styles",Justification="Valheim internal state")]bool ___m_initialized,[SuppressMessage("Style","IDE1006:Naming Styles",Justification="Valheim internal state")]float[] ___m_levelDelta,[SuppressMessage("Style","IDE1006:Naming Styles",Justification="Valheim internal state")]float[] ___m_smoothDelta,[SuppressMessage("Style","IDE1006:Naming Styles",Justification="Valheim internal state")]bool[] ___m_modifiedHeight,[SuppressMessage("Style","IDE1006:Naming Styles",Justification="Valheim internal state")]bool[] ___m_modifiedPaint,[SuppressMessage("Style","IDE1006:Naming Styles",Justification="Valheim internal state")]Color[] ___m_paintMask,[SuppressMessage("Style","IDE1006:Naming Styles",Justification="Valheim internal state")]ref int ___m_operations,[SuppressMessage("Style","IDE1006:Naming Styles",Justification="Valheim internal state")]ref Vector3 ___m_lastOpPoint,[SuppressMessage("Style","IDE1006:Naming Styles",Justification="Valheim internal state")]ref float ___m_lastOpRadius)
        {
            if(!RestoreTerrainNetworking.TryGet(modifier,out var request))return true;
            try
            {
                // Restoring edits the owner's delta arrays and ZDO mask, so it is refused on peers
                // that do not own the terrain.
                if(!___m_initialized||!___m_hmap||!___m_nview||!___m_nview.IsValid()||!___m_nview.IsOwner()||!FlatGrid.Finite(pos.x)||!FlatGrid.Finite(pos.y)||!FlatGrid.Finite(pos.z))throw new InvalidOperationException("Missing initialized Heightmap/owned terrain ZDO or invalid center.");
                // Brings the build data up to date before its base arrays are read below.
                ___m_hmap.Poke(waitForCompletion:false);

                var data=BuildData(___m_hmap);
                int width=___m_hmap.m_width,count=(width+1)*(width+1);
                // The base arrays must match the (width+1)² delta grid, or the indices from
                // RestoreGrid would address the wrong vertices.
                if(data==null||data.m_baseHeights==null||data.m_baseMask==null||data.m_baseHeights.Count!=count||data.m_baseMask.Length!=count||___m_levelDelta.Length!=count||___m_paintMask.Length!=count)throw new InvalidOperationException("Original generated height/paint grid unavailable; restoration skipped.");

                float scale=___m_hmap.m_scale;var center=___m_hmap.transform.position;
                // The grid origin is the Heightmap's centre minus half its extent. For example,
                // width 64 and scale 1 at x=100 give originX 68.
                float originX=center.x-width*scale*.5f,originZ=center.z-width*scale*.5f;
                // Vertices near legacy player TerrainModifiers are dropped before anything is
                // cleared, so that state is left as it is.
                var indices=RestoreGrid.Select(width,scale,originX,originZ,pos.x,pos.z,modifier.m_levelRadius);request.Skipped=ExcludeLegacy(indices,width,scale,originX,originZ);
                if(request.Skipped>0)Log.Warn("Restore Terrain: skipped "+request.Skipped+" vertices overlapping legacy player TerrainModifier state. No legacy objects were removed or converted.");
                // Clearing the mask at restored vertices stops AfterRebuild from pinning them to
                // their Super Flat height. The mask is written back only if one was stored.
                bool[] mask=FlatGrid.Decode(___m_nview.GetZDO().GetByteArray(FlatMaskKey,null),count);
                RestoreGrid.Clear(indices,___m_levelDelta,___m_smoothDelta,___m_modifiedHeight,___m_modifiedPaint,mask,out request.Heights,out request.Paint);
                // Seeds restored vertices with the generated base paint. After the rebuild below,
                // it is replaced with whatever the Heightmap compiles for them.
                foreach(int index in indices)___m_paintMask[index]=data.m_baseMask[index];
                if(mask!=null)___m_nview.GetZDO().Set(FlatMaskKey,FlatGrid.Encode(mask));

                // Use Heightmap's complete compiler over original base + remaining player/legacy deltas.
                ___m_hmap.Poke(waitForCompletion:false);
                // Converts the flat index back to grid coordinates. For example, index 2112 with
                // width 64 is x=32, y=32.
                foreach(int index in indices)___m_paintMask[index]=___m_hmap.GetPaintMask(index%(width+1),index/(width+1));
                // Mirrors the bookkeeping the native operation does, so the native save path that
                // follows treats this as a performed operation.
                ___m_operations++;___m_lastOpPoint=pos;___m_lastOpRadius=modifier.m_levelRadius;request.Applied=true;
                Log.Debug("Terrain vertices restored: "+request.Heights+"; Terrain paint restored: "+request.Paint+"; Heightmap="+center+"; legacy vertices skipped="+request.Skipped);
            }
            catch(Exception exception){Log.Error("Restore Terrain skipped/failed: "+exception);}
            return false;
        }

        /// <summary>
        /// Removes every selected vertex within radius·√2 plus one grid step of an active player
        /// TerrainModifier that levels, smooths or clears paint. For example, radius 4 and scale 1
        /// give an exclusion distance of about 6.66 m. Returns how many vertices were removed in
        /// total.
        /// </summary>
        private static int ExcludeLegacy(List<int> indices,int width,float scale,float originX,float originZ)
        {
            int before=indices.Count;
            foreach(TerrainModifier modifier in TerrainModifier.GetAllInstances())
            {
                if(!modifier||!modifier.enabled||!modifier.gameObject.activeInHierarchy||!modifier.m_playerModifiction||(!modifier.m_level&&!modifier.m_smooth&&!modifier.m_paintCleared))continue;
                // √2 widens the radius to reach the corners of a square modifier, and the extra
                // scale adds one vertex spacing of margin.
                var center=modifier.transform.position;float extent=modifier.GetRadius()*Mathf.Sqrt(2f)+scale;
                indices.RemoveAll(i=>{float dx=originX+i%(width+1)*scale-center.x,dz=originZ+i/(width+1)*scale-center.z;return dx*dx+dz*dz<=extent*extent;});
            }
            return before-indices.Count;
        }

        [HarmonyPostfix][HarmonyPatch(typeof(TerrainComp),"DoOperation")]
        private static void Completed([SuppressMessage("Style","IDE1006:Naming Styles",Justification="Valheim internal state")]TerrainOp.Settings modifier,[SuppressMessage("Style","IDE1006:Naming Styles",Justification="Valheim internal state")]ZNetView ___m_nview)
        {
            // Logs only when the prefix actually applied a restore, not for native operations or
            // rejected ones.
            if(RestoreTerrainNetworking.TryGet(modifier,out var request)&&request.Applied)Log.Debug("Restore operation completed: native terrain save returned; ZDO revision="+___m_nview.GetZDO().DataRevision+"; vertices="+request.Heights+"; paint="+request.Paint);
        }
    }

    [HarmonyPatch]
    internal static class RestoreTerrainNetworking
    {
        private const int Protocol=0x45530201;
        /// <summary>
        /// Keyed weakly by settings object, so a Request lives only as long as the deserialized
        /// settings it was attached to.
        /// </summary>
        private static readonly ConditionalWeakTable<TerrainOp.Settings,Request> requests=new ConditionalWeakTable<TerrainOp.Settings,Request>();
        /// <summary>
        /// Filled by Apply and read by Completed for logging; Applied stays false if the restore
        /// threw.
        /// </summary>
        internal sealed class Request{internal bool Applied;internal int Heights,Paint,Skipped;}
        internal static bool TryGet(TerrainOp.Settings settings,out Request request){request=null;return settings!=null&&requests.TryGetValue(settings,out request);}
        /// <summary>
        /// A plain level operation with zero offset and no raise, smooth, paint or square shape. It
        /// only carries the radius, since Apply does the actual work.
        /// </summary>
        internal static TerrainOp.Settings NewSettings(float radius)=>new TerrainOp.Settings{m_level=true,m_levelRadius=radius,m_square=false,m_raise=false,m_smooth=false,m_paintCleared=false,m_rotation=false,m_levelOffset=0f,m_halfOffset=false};

        [HarmonyPrefix][HarmonyPatch(typeof(TerrainOp),"Awake")]
        private static void BeforeRestoreAwake(TerrainOp __instance)
        {
            // Only the restore piece is rewritten; every other TerrainOp keeps its native
            // settings.
            if(!__instance||TerrainOp.m_forceDisableTerrainOps||!RestoreTerrainAction.IsRestore(__instance.gameObject))return;
            float radius=TerrainBrush.EffectiveRadius;__instance.m_settings=NewSettings(radius);
            // The affected Heightmap list is collected only for the debug count.
            var affected=new List<Heightmap>();Heightmap.FindHeightmap(__instance.transform.position,radius,affected);
            Log.Debug("Restore center: "+__instance.transform.position+"; Restore radius: "+radius+"; Heightmaps affected: "+affected.Count);
        }

        [HarmonyPostfix][HarmonyPatch(typeof(TerrainOp.Settings),nameof(TerrainOp.Settings.Serialize))]
        private static void Serialize(TerrainOp.Settings __instance,ZPackage pkg,GameObject prefab)
        {
            // Native operation properties are serialized first; our versioned extension follows them.
            if(!RestoreTerrainAction.IsRestore(prefab))return;
            // The tag lets Deserialize reject data from a different protocol before it trusts the
            // radius.
            pkg.Write(Protocol);pkg.Write(__instance.m_levelRadius);
        }

        [HarmonyPostfix][HarmonyPatch(typeof(TerrainOp.Settings),nameof(TerrainOp.Settings.Deserialize))]
        private static void Deserialize(ZPackage pkg,ref TerrainOp.Settings __result)
        {
            // Acts only when the native reader produced the settings instance held by
            // RestoreTerrainAction.Operation; all other operations pass through unchanged.
            if(!RestoreTerrainAction.Operation||__result!=RestoreTerrainAction.Operation.m_settings)return;
            try
            {
                if(pkg.ReadInt()!=Protocol)throw new InvalidOperationException("Unsupported restore RPC version.");
                float radius=pkg.ReadSingle();
                // Out-of-range radii are rejected outright, not clamped, so 25 fails here and
                // nulls the result.
                if(!FlatGrid.Finite(radius)||radius<1f||radius>20f)throw new InvalidOperationException("Invalid restore radius.");
                // Then narrows the value to the configured range. For example, 15 with a
                // configured maximum of 10 becomes 10.
                radius=RadiusMath.Clamp(radius,ModConfig.MinimumRadius.Value,ModConfig.MaximumRadius.Value);
                // Fresh settings are registered so that only RPC-received operations are
                // recognised by the execution prefix.
                __result=NewSettings(radius);requests.Add(__result,new Request());
                Log.Debug("Restore Terrain RPC received; radius="+radius);
            }
            catch(Exception exception){__result=null;Log.Error("Restore Terrain RPC rejected: "+exception.Message);}
        }

        [HarmonyPostfix][HarmonyPatch(typeof(TerrainComp),nameof(TerrainComp.ApplyOperation))]
        private static void Sent(TerrainOp modifier){if(modifier&&RestoreTerrainAction.IsRestore(modifier.gameObject))Log.Debug("Restore Terrain RPC sent to terrain owner.");}
    }

    [HarmonyPatch]
    internal static class SuperFlatNetworking
    {
        /// <summary>
        /// Differs from the restore tag, so each reader accepts only its own extension.
        /// </summary>
        private const int Protocol=0x45530101;
        private sealed class Marker{}
        /// <summary>
        /// Weak membership set: settings created by Deserialize below are the only ones
        /// SuperFlatTerrain.Apply will treat as Super Flat.
        /// </summary>
        private static readonly ConditionalWeakTable<TerrainOp.Settings,Marker> received=new ConditionalWeakTable<TerrainOp.Settings,Marker>();
        internal static bool IsReceived(TerrainOp.Settings settings)=>settings!=null&&received.TryGetValue(settings,out _);
        internal static TerrainOp.Settings NewSettings(float radius)=>new TerrainOp.Settings
        {
            m_level=true,m_levelRadius=radius,m_levelOffset=0f,
            m_square=false,m_raise=false,m_smooth=false,m_paintCleared=false,
            m_rotation=false,m_halfOffset=false
        };

        [HarmonyPrefix][HarmonyPatch(typeof(TerrainOp),"Awake")]
        private static void BeforeTerrainOpAwake(TerrainOp __instance)
        {
            // This is a native TerrainOp.Awake prefix, not Heightmap.Awake.
            if(!__instance||TerrainOp.m_forceDisableTerrainOps||!TerrainMenu.IsSuperFlat(__instance.gameObject))return;
            float radius=TerrainBrush.EffectiveRadius;
            // The radius comes from the current brush when the piece wakes, and is later sent in
            // Serialize.
            __instance.m_settings=NewSettings(radius);
            Log.Debug("Super Flat target position: "+__instance.transform.position+"; target height: "+__instance.transform.position.y+"; radius: "+radius);
        }

        [HarmonyPostfix][HarmonyPatch(typeof(TerrainOp.Settings),nameof(TerrainOp.Settings.Serialize))]
        private static void Serialize(TerrainOp.Settings __instance,ZPackage pkg,GameObject prefab)
        {
            if(!TerrainMenu.IsSuperFlat(prefab))return;
            // Appended after the native fields; Deserialize reads them in this same order.
            pkg.Write(Protocol);pkg.Write(__instance.m_levelRadius);
        }

        [HarmonyPostfix][HarmonyPatch(typeof(TerrainOp.Settings),nameof(TerrainOp.Settings.Deserialize))]
        private static void Deserialize(ZPackage pkg,ref TerrainOp.Settings __result)
        {
            // Same identity gate as the restore reader, but against TerrainMenu.Operation.
            if(!TerrainMenu.Operation||__result!=TerrainMenu.Operation.m_settings)return;
            try
            {
                if(pkg.ReadInt()!=Protocol)throw new InvalidOperationException("Unsupported Super Flat RPC version.");
                // Rejects radii outside 1..20 before clamping to the configured range.
                float radius=pkg.ReadSingle();if(!FlatGrid.Finite(radius)||radius<1f||radius>20f)throw new InvalidOperationException("Invalid Super Flat RPC radius.");
                radius=RadiusMath.Clamp(radius,ModConfig.MinimumRadius.Value,ModConfig.MaximumRadius.Value);
                // Registering the marker is what makes SuperFlatTerrain.Apply take over this
                // operation on the owner.
                __result=NewSettings(radius);received.Add(__result,new Marker());Log.Debug("Terrain RPC received: Super Flat radius="+radius);
            }
            catch(Exception exception){__result=null;Log.Error("Super Flat RPC rejected: "+exception.Message);}
        }

        [HarmonyPostfix][HarmonyPatch(typeof(TerrainComp),nameof(TerrainComp.ApplyOperation))]
        private static void Sent([SuppressMessage("Style","IDE1006:Naming Styles",Justification="Valheim TerrainComp state")]TerrainOp modifier,
            [SuppressMessage("Style","IDE1006:Naming Styles",Justification="Valheim TerrainComp state")]ZNetView ___m_nview,
            [SuppressMessage("Style","IDE1006:Naming Styles",Justification="Valheim TerrainComp state")]Heightmap ___m_hmap)
        {
            if(!modifier||!TerrainMenu.IsSuperFlat(modifier.gameObject))return;
            // Identify the RPC actually sent.
            Log.Debug("Terrain RPC sent: RPC_ApplyOperation; Heightmap="+(___m_hmap!=null)+"; TerrainComp/ZDO valid="+(___m_nview&&___m_nview.IsValid())+"; local owner="+(___m_nview&&___m_nview.IsOwner()));
        }
    }

    internal static class SuperFlatPreview
    {
        /// <summary>
        /// Attaches the ring resizer to the prefab's ghost-only child once. Without that child, no
        /// preview is resized and an error is logged.
        /// </summary>
        internal static void Configure(GameObject prefab)
        {
            var ghost=prefab.transform.Find("_GhostOnly");
            if(!ghost){Log.Error("Super Flat is missing its native _GhostOnly preview.");return;}
            if(!ghost.GetComponent<NativeHoeRingPreview>())ghost.gameObject.AddComponent<NativeHoeRingPreview>();
        }
    }

    internal sealed class NativeHoeRingPreview : MonoBehaviour
    {
        /// <summary>
        /// Pairs a particle system with a reusable buffer sized to its max particles, so the
        /// per-frame Get/SetParticles calls do not allocate.
        /// </summary>
        private sealed class Ring{internal ParticleSystem System;internal ParticleSystem.Particle[] Particles;}
        private Ring[] rings;
        private Piece piece;
        /// <summary>
        /// Starts at -1 so the first frame always logs.
        /// </summary>
        private float previousRadius=-1f;
        [SuppressMessage("CodeQuality","IDE0051:Remove unused private member",Justification="Unity message")]
        private void LateUpdate()
        {
            if(!piece)piece=GetComponentInParent<Piece>();
            // Works only while the piece is the placement ghost of a Super Flat or restore piece.
            if(!piece||(!TerrainMenu.IsSuperFlat(piece.gameObject)&&!RestoreTerrainAction.IsRestore(piece.gameObject))||!Player.IsPlacementGhost(piece.gameObject))return;
            if(rings==null)InitializeRings();
            float radius=TerrainBrush.EffectiveRadius;float diameter=PreviewRadiusMath.Diameter(radius);
            foreach(var sourceRing in rings)
            {
                var particleSystem=sourceRing.System;if(!particleSystem||!particleSystem.gameObject.activeInHierarchy)continue;
                // Start size is also applied to the main module, so newly emitted particles
                // already have the brush diameter.
                var main=particleSystem.main;main.startSize=diameter;if(!particleSystem.isPlaying)particleSystem.Play(false);
                // Emits one particle if the system is empty, so the ring is visible even after a
                // clear.
                int count=particleSystem.GetParticles(sourceRing.Particles);if(count==0){particleSystem.Emit(1);count=particleSystem.GetParticles(sourceRing.Particles);}
                // Pins every live particle at the system origin, at rest and at the current
                // diameter, which makes the ring track the brush each frame.
                for(int i=0;i<count;i++){sourceRing.Particles[i].startSize=diameter;sourceRing.Particles[i].position=Vector3.zero;sourceRing.Particles[i].velocity=Vector3.zero;}
                particleSystem.SetParticles(sourceRing.Particles,count);
            }
            if(radius!=previousRadius){Log.Debug("Native particle preview: radius="+radius+"m; diameter="+diameter+"m; ring systems="+rings.Length);previousRadius=radius;}
        }
        /// <summary>
        /// Keeps only horizontal-billboard systems and changes their settings so that start size
        /// alone sets the ring's size.
        /// </summary>
        private void InitializeRings()
        {
            var list=new List<Ring>();
            foreach(var particleSystem in GetComponentsInChildren<ParticleSystem>(true))
            {
                var renderer=particleSystem.GetComponent<ParticleSystemRenderer>();
                if(!renderer||renderer.renderMode!=ParticleSystemRenderMode.HorizontalBillboard)continue;
                // Horizontal saucer uses only this flat annulus; cloud and grass clusters are separate systems.
                var main=particleSystem.main;Vector3 scale=main.scalingMode==ParticleSystemScalingMode.Hierarchy?particleSystem.transform.lossyScale:particleSystem.transform.localScale;
                // Measures the native ring's world size for logging. Under Shape scaling, the
                // transform does not scale particle size; otherwise the X scale does. For example,
                // startSize 4 with scale 2 gives radius 4 m.
                float sizeScale=main.scalingMode==ParticleSystemScalingMode.Shape?1f:Mathf.Abs(scale.x);float nativeWorldSize=main.startSize.constantMax*sizeScale;
                Log.Debug("Measured native ring "+particleSystem.name+": full-size world radius="+(nativeWorldSize*.5f)+"m; texture="+renderer.sharedMaterial?.mainTexture?.name);
                // Clears the existing particles before the settings change, so none keep their old
                // size or position.
                particleSystem.Stop(false,ParticleSystemStopBehavior.StopEmittingAndClear);
                // Shape scaling and local space keep the transform from scaling or moving
                // particles, so the size written in LateUpdate is the size drawn.
                main.scalingMode=ParticleSystemScalingMode.Shape;
                main.simulationSpace=ParticleSystemSimulationSpace.Local;
                main.startSize3D=false;
                // Disabling the shape and the size modules keeps particles at the origin with a
                // constant size.
                var shape=particleSystem.shape;shape.enabled=false;
                var sizeOverLifetime=particleSystem.sizeOverLifetime;sizeOverLifetime.enabled=false;
                var sizeBySpeed=particleSystem.sizeBySpeed;sizeBySpeed.enabled=false;
                // The buffer holds at least one particle, since LateUpdate always emits one into
                // an empty system.
                list.Add(new Ring{System=particleSystem,Particles=new ParticleSystem.Particle[Math.Max(1,main.maxParticles)]});
            }
            rings=list.ToArray();
            if(rings.Length==0)Log.Error("Super Flat native preview has no horizontal particle ring.");
        }
    }

    [HarmonyPatch]
    internal static class SuperFlatTerrain
    {
        /// <summary>
        /// ZDO key under which the per-vertex Super Flat mask is stored. The restore path reads and
        /// clears the same key.
        /// </summary>
        internal static readonly int MaskKey="fenmenia.terrainadjuster.flatmask.v1".GetStableHashCode();
        /// <summary>
        /// Per TerrainComp state: Capture asks for a height snapshot on the next rebuild, Baseline
        /// holds that snapshot, and Mask holds the decoded pinned vertices.
        /// </summary>
        private sealed class State{internal bool Capture;internal float[] Baseline;internal bool[] Mask;}
        private static readonly ConditionalWeakTable<TerrainComp,State> states=new ConditionalWeakTable<TerrainComp,State>();

        [HarmonyPrefix][HarmonyPatch(typeof(TerrainComp),"ApplyToHeightmap")]
        private static void BeforeRebuild([SuppressMessage("Style","IDE1006:Naming Styles",Justification="Valheim TerrainComp state")]TerrainComp __instance,
            [SuppressMessage("Style","IDE1006:Naming Styles",Justification="Valheim TerrainComp state")]List<float> heights,
            [SuppressMessage("Style","IDE1006:Naming Styles",Justification="Valheim TerrainComp state")]ZNetView ___m_nview,
            [SuppressMessage("Style","IDE1006:Naming Styles",Justification="Valheim TerrainComp state")]bool ___m_initialized,
            out float[] __state)
        {
            // Copies the incoming heights before the native rebuild changes them, whenever a
            // capture is pending or a mask exists.
            __state=null;if(!___m_initialized||!___m_nview||!___m_nview.IsValid())return;
            var state=states.GetValue(__instance,_=>new State());
            // The mask is reread from the ZDO on every rebuild, so changes from Apply or a restore
            // take effect at once; a decode failure only disables pinning.
            try{state.Mask=FlatGrid.Decode(___m_nview.GetZDO().GetByteArray(MaskKey,null),heights.Count);}
            catch(Exception exception){state.Mask=null;Log.Error("Cannot read persistent Super Flat mask: "+exception.Message);}
            if(state.Capture||state.Mask!=null)state.Baseline=heights.ToArray();
            // Passes the snapshot to the postfix only when there is a mask to apply.
            if(state.Mask!=null)__state=state.Baseline;
        }

        [HarmonyPostfix][HarmonyPatch(typeof(TerrainComp),"ApplyToHeightmap")]
        private static void AfterRebuild([SuppressMessage("Style","IDE1006:Naming Styles",Justification="Valheim TerrainComp state")]TerrainComp __instance,
            [SuppressMessage("Style","IDE1006:Naming Styles",Justification="Valheim TerrainComp state")]List<float> heights,
            [SuppressMessage("Style","IDE1006:Naming Styles",Justification="Valheim TerrainComp state")]float[] ___m_levelDelta,
            [SuppressMessage("Style","IDE1006:Naming Styles",Justification="Valheim TerrainComp state")]float[] ___m_smoothDelta,
            float[] __state)
        {
            if(__state==null||!states.TryGetValue(__instance,out var state)||state.Mask==null)return;
            // Overrides the native result at each masked vertex with snapshot height plus level
            // and smooth deltas. For example, base 10 with level delta -2 and smooth 0 gives 8.
            for(int i=0;i<heights.Count;i++)if(state.Mask[i])heights[i]=__state[i]+___m_levelDelta[i]+___m_smoothDelta[i];
        }

        [HarmonyPrefix][HarmonyPatch(typeof(TerrainComp),"InternalDoOperation")]
        private static bool Apply(TerrainComp __instance,Vector3 pos,TerrainOp.Settings modifier,
            [SuppressMessage("Style","IDE1006:Naming Styles",Justification="Valheim TerrainComp instance field")]Heightmap ___m_hmap,
            [SuppressMessage("Style","IDE1006:Naming Styles",Justification="Valheim TerrainComp instance field")]ZNetView ___m_nview,
            [SuppressMessage("Style","IDE1006:Naming Styles",Justification="Valheim TerrainComp instance field")]float[] ___m_levelDelta,
            [SuppressMessage("Style","IDE1006:Naming Styles",Justification="Valheim TerrainComp instance field")]float[] ___m_smoothDelta,
            [SuppressMessage("Style","IDE1006:Naming Styles",Justification="Valheim TerrainComp instance field")]bool[] ___m_modifiedHeight,
            [SuppressMessage("Style","IDE1006:Naming Styles",Justification="Valheim TerrainComp instance field")]ref int ___m_operations,
            [SuppressMessage("Style","IDE1006:Naming Styles",Justification="Valheim TerrainComp instance field")]ref Vector3 ___m_lastOpPoint,
            [SuppressMessage("Style","IDE1006:Naming Styles",Justification="Valheim TerrainComp instance field")]ref float ___m_lastOpRadius)
        {
            if(!SuperFlatNetworking.IsReceived(modifier))return true;
            if(!___m_hmap||!___m_nview||!___m_nview.IsValid()||!___m_nview.IsOwner()||!FlatGrid.Finite(pos.x)||!FlatGrid.Finite(pos.y)||!FlatGrid.Finite(pos.z))
            {Log.Error("Super Flat rejected: missing Heightmap/owned ZDO or invalid target.");return false;}
            var state=states.GetValue(__instance,_=>new State());
            try
            {
                // Clears the baseline and requests a capture, so the rebuild that Poke triggers
                // must refill it.
                state.Capture=true;state.Baseline=null;
                // Heightmap and our persistent mask are both authoritative only on the terrain owner.
                ___m_hmap.Poke(waitForCompletion:false);
                // Applying against a stale or missing baseline would compute deltas from the wrong
                // heights, so the operation stops here instead.
                if(state.Baseline==null)throw new InvalidOperationException("Terrain compiler baseline was not rebuilt.");
                // A first Super Flat on this terrain starts with an empty mask the size of the
                // delta grid.
                if(state.Mask==null)state.Mask=new bool[___m_levelDelta.Length];
                Vector3 origin=___m_hmap.transform.position;float half=___m_hmap.m_width*___m_hmap.m_scale*.5f;
                // The target height is passed relative to the Heightmap, so it matches the
                // baseline heights the deltas are added to.
                int changed=FlatGrid.Apply(___m_hmap.m_width,___m_hmap.m_scale,origin.x-half,origin.z-half,pos.x,pos.z,
                    pos.y-origin.y,modifier.m_levelRadius,state.Baseline,___m_levelDelta,___m_smoothDelta,___m_modifiedHeight,state.Mask);
                // Storing the mask in the ZDO lets later rebuilds and other peers keep these
                // vertices pinned.
                ___m_nview.GetZDO().Set(MaskKey,FlatGrid.Encode(state.Mask));
                ___m_operations++;___m_lastOpPoint=pos;___m_lastOpRadius=modifier.m_levelRadius;
                Log.Debug("Terrain operation applied on owning peer: vertices="+changed+"; Heightmap="+origin+"; target height="+pos.y+"; radius="+modifier.m_levelRadius);
            }
            catch(Exception exception){Log.Error("Super Flat operation failed: "+exception);}
            finally{state.Capture=false;}
            return false;
        }

        [HarmonyPostfix][HarmonyPatch(typeof(TerrainComp),"DoOperation")]
        private static void Saved(TerrainOp.Settings modifier,ZNetView ___m_nview)
        {
            // Native DoOperation has returned: terrain ZDO save/refresh has completed.
            if(SuperFlatNetworking.IsReceived(modifier))Log.Debug("Super Flat native save/refresh returned; ZDO revision="+___m_nview.GetZDO().DataRevision);
        }
    }
}
