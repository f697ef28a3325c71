using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Splatform;
using UnityEngine;
using HarmonyLib;
using Object = UnityEngine.Object;

namespace Skidbladnir
{
	/// <summary>
	/// Terrain operations that level, smooth and paint the ground around the tower.
	/// </summary>
	internal static class TerrainOps
	{
		/// <summary>Height of the tower and turret operations.</summary>
		internal const float Under = -0.05f;

		/// <summary>Height of the operations at the door.</summary>
		internal const float Threshold = 0.4f;

		/// <summary>
		/// The ground work around the tower, applied in order.
		/// </summary>
		internal static readonly List<Op> Plan = new List<Op> {
			// level and paint
			new Op {
				// The smoothing radii (20, 14, 13) reach past the level radii so the rims blend,
				// and the last pass re-flattens the centres.
				Where = Tower,
				Height = Under,
				Level = 13.5f, Square = true, Paint = 12f
			},
			new Op {
				Where = Turret,
				Height = Under,
				Level = 7f, Square = true, Paint = 6f
			},
			new Op {
				Where = Crane,
				Height = 0f,
				Level = 7f, Square = true
			},
			new Op {
				Where = DoorNear,
				Height = Threshold,
				Level = 3f, Paint = 3f
			},
			// smooth the rims
			new Op {
				Where = Tower,
				Height = Under,
				Smooth = 20f, Square = true
			},
			new Op {
				Where = Turret,
				Height = Under,
				Smooth = 14f, Square = true
			},
			new Op {
				Where = Crane,
				Height = 0f,
				Smooth = 13f, Square = true
			},
			new Op {
				Where = DoorFar,
				Height = Threshold,
				Smooth = 8f
			},
			// and level once more
			new Op {
				Where = Tower,
				Height = Under,
				Level = 13.5f, Square = true
			},
			new Op {
				Where = Turret,
				Height = Under,
				Level = 6.5f, Square = true
			},
			new Op {
				Where = Crane,
				Height = 0f,
				Level = 6.5f, Square = true
			},
			new Op {
				Where = DoorNear,
				Height = Threshold,
				Level = 3f
			},
		};

		internal static readonly Op RampStep = new Op {
			Level = 3f,
			Paint = 2.5f
		};

		internal static readonly Op RampSmooth = new Op {
			Smooth = 3.5f
		};

		internal const float RampFrom = 10f;

		internal const float RampTo = 23f;
		internal const float RampMax = 40f;

		/// <summary>
		/// Op prefabs created once per terrain operation, keyed by the op's name.
		/// </summary>
		private static readonly Dictionary<string, GameObject> Templates =
			new Dictionary<string, GameObject>();

		internal class Op
		{
			/// <summary>
			/// Where to apply the operation.
			/// </summary>
			public Func<Vector3> Where;

			public float Height, Level, Smooth, Paint;
			public bool Square;

			/// <summary>
			/// The name the op is registered under; its stable hash is the lookup key.
			/// </summary>
			public string Name
			{
				// Only Level, Square, Smooth and Paint go into the name, each rounded to one
				// decimal, so ops that match in those share one template and hash. Level 13.5,
				// square, no smoothing, paint 12 gives "SkidTerrainOp_L13.5q_S0_P12".
				get
				{
					// invariant syntax, so the name doesn't shift with locale
					return string.Format(
						CultureInfo.InvariantCulture, "SkidTerrainOp_L{0:0.#}{1}_S{2:0.#}_P{3:0.#}",
						Level, Square ? "q" : "c", Smooth, Paint);
				}
			}
		}

		private static Vector3 Tower() => Vector3.zero;

		private static Vector3 Turret() => TowerPrefab.TurretCentre;

		private static Vector3 Crane() => new Vector3(-15f, 0f, 3f);

		private static Vector3 DoorNear() => TowerPrefab.TurretCentre + TowerPrefab.DoorDir * 7f;

		/// <summary>
		/// The ramp smoothing starts at RampFrom, 3 units beyond the 7 of DoorNear.
		/// </summary>
		private static Vector3 DoorFar() => TowerPrefab.TurretCentre + TowerPrefab.DoorDir * RampFrom;

		private static IEnumerable<Op> All
		{
			get
			{
				foreach (Op op in Plan) yield return op;
				yield return RampStep;
				yield return RampSmooth;
			}
		}

		private static GameObject Template(Op op)
		{
			// Unity's null check also catches a template that has been destroyed, and a new one is
			// built in its place.
			if (Templates.TryGetValue(op.Name, out GameObject value)
				&& value != null)
				return value;

			GameObject prefab = new GameObject(op.Name);
			// Passing false keeps the template at the holder's local origin.
			prefab.transform.SetParent(Prefabs.Holder, false);

			TerrainOp terrain = prefab.AddComponent<TerrainOp>();
			// With an empty effect list, placing the op plays nothing.
			terrain.m_onPlacedEffect = new EffectList();

			// everything spelled out one by one, so the same defaults cannot
			// gain ideas of their own
			terrain.m_settings = new TerrainOp.Settings {
				m_levelOffset = 0f,
				m_level = op.Level > 0f,
				m_levelRadius = op.Level,
				m_square = op.Square,
				m_raise = false,
				m_smooth = op.Smooth > 0f,
				m_smoothRadius = op.Smooth,
				m_smoothPower = 3f,
				m_paintCleared = op.Paint > 0f,
				m_paintHeightCheck = false,
				m_paintType = TerrainModifier.PaintType.Dirt,
				m_paintRadius = op.Paint,
				m_paintStrength = 1f,
				m_paintExp = 1f,
				m_paintCurve = AnimationCurve.Linear(0f, 1f, 1f, 1f),
				m_rotation = false
			};

			Templates[op.Name] = prefab;
			return prefab;
		}

		private static readonly AccessTools.FieldRef<ObjectDB, List<TerrainOp>>
			OpList = AccessTools.FieldRefAccess<ObjectDB, List<TerrainOp>>(
				"m_terrainOps");

		private static readonly
			AccessTools.FieldRef<ObjectDB, Dictionary<int, TerrainOp>> OpsByHash =
			AccessTools.FieldRefAccess<ObjectDB, Dictionary<int, TerrainOp>>(
				"m_terrainOpsByHash");

		private static void Register(ObjectDB db)
		{
			try
			{
				foreach (Op op in All)
				{
					TerrainOp terrain = Template(op).GetComponent<TerrainOp>();

					List<TerrainOp> list = OpList(db);
					// Registration runs many times, so the Contains check keeps the list free of
					// duplicates.
					if (list != null && !list.Contains(terrain)) list.Add(terrain);

					// Overwriting by hash makes repeated runs harmless and always points at the
					// current template.
					if (OpsByHash(db) is Dictionary<int, TerrainOp> byHash)
						byHash[op.Name.GetStableHashCode()] = terrain;
				}
			}
			catch (Exception e)
			{
				// The error is caught so that ObjectDB setup carries on; ops registered before the
				// failure stay registered.
				SkidbladnirPlugin.Log.LogError(
					$"Registering the tower's terrain operations failed: {e}");
			}
		}

		[HarmonyPatch(typeof(ObjectDB), "Awake")]
		private static class ObjectDBAwake
		{
			/// <summary>
			/// Running last lets this postfix add its entries after other postfixes have done their
			/// work.
			/// </summary>
			[HarmonyPriority(Priority.Last)]
			private static void Postfix(ObjectDB __instance) => Register(__instance);
		}

		[HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
		private static class ObjectDBCopy
		{
			[HarmonyPriority(Priority.Last)]
			private static void Postfix(ObjectDB __instance) => Register(__instance);
		}

		[HarmonyPatch(typeof(ObjectDB), "UpdateRegisters")]
		private static class ObjectDBRegisters
		{
			private static void Postfix(ObjectDB __instance) => Register(__instance);
		}

		/// <summary>
		/// Places the op's prefab at the given point; false if that failed.
		/// </summary>
		internal static bool Apply(Op op, Vector3 p)
		{
			// Registering again before each placement means the op can still be found by hash
			// after ObjectDB has been rebuilt.
			if (ObjectDB.instance != null) Register(ObjectDB.instance);

			try
			{
				Object.Instantiate(
					Template(op), p, Quaternion.identity);
				return true;
			}
			catch (Exception e)
			{
				SkidbladnirPlugin.Log.LogWarning(
					$"Terrain op {op.Name} at {p} failed: {e.Message}");
				return false;
			}
		}
	}
}
