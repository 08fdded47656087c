/*
 * Draws an orange patch on the face of a box collider nearest a viewpoint, fading out with
 * distance. The constructor makes a hidden child GameObject holding a grid mesh and builds the
 * fixed triangle indices once. Each Update call rewrites the vertex positions, UVs and per-vertex
 * colours in the collider's local space, so the child transform carries the collider's position,
 * rotation and scale. BoundaryProximityRules supplies the range, fade curve, tile size, layer and
 * thin-axis choice. Dispose hides the patch and destroys the child and mesh; Diagnostic reports
 * state as one line.
 */
using System;
using UnityEngine;

namespace CalnoLio {
// One boundary slab's rendered surface. The collider remains the sole authority
// for touch distance and shape; the visual follows the collider's exact nominal
// center and size through its own scale.
internal sealed class BoundaryColliderHighlight {
  /// <summary>
  /// There are 24 quads per side, which gives 25×25 = 625 vertices and 24·24·6 = 3456 triangle
  /// indices.
  /// </summary>
  private const int Steps = 24;
  internal readonly BoxCollider Owner;
  private readonly GameObject visual;
  private readonly Mesh mesh;
  private readonly MeshRenderer renderer;
  /// <summary>
  /// These buffers are reused on every Update instead of being reallocated, and their layout must
  /// match the indices built in the constructor.
  /// </summary>
  private readonly Vector3[] vertices = new Vector3[(Steps + 1) * (Steps + 1)];
  private readonly Vector2[] uv = new Vector2[(Steps + 1) * (Steps + 1)];
  private readonly Color[] colors = new Color[(Steps + 1) * (Steps + 1)];

  internal BoundaryColliderHighlight(BoxCollider owner, Material material) {
    Owner = owner;
    visual = new GameObject("CalnoLio boundary highlight");
    visual.hideFlags = HideFlags.HideAndDontSave;
    // Keep the visual on the Default layer without modifying the collider.
    visual.layer = BoundaryProximityRules.VisualLayer;
    // Passing false keeps an identity local transform, so mesh coordinates are read directly in
    // the collider's local space.
    visual.transform.SetParent(owner.transform, false);
    mesh = new Mesh();
    mesh.name = "CalnoLio nearby boundary surface";
    mesh.hideFlags = HideFlags.HideAndDontSave;
    mesh.MarkDynamic();
    visual.AddComponent<MeshFilter>().sharedMesh = mesh;
    renderer = visual.AddComponent<MeshRenderer>();
    renderer.sharedMaterial = material;
    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    renderer.receiveShadows = false;
    renderer.lightProbeUsage =
        UnityEngine.Rendering.LightProbeUsage.Off;
    renderer.reflectionProbeUsage =
        UnityEngine.Rendering.ReflectionProbeUsage.Off;
    // The patch stays hidden until an Update finds at least one vertex with nonzero alpha.
    renderer.enabled = false;

    // Each cell becomes two triangles over a row stride of Steps+1; for example, cell (0,0) uses
    // vertices 0,25,1 and 1,25,26.
    int[] triangles = new int[Steps * Steps * 6];
    int at = 0;
    for (int v = 0; v < Steps; v++) {
      for (int u = 0; u < Steps; u++) {
        int i = v * (Steps + 1) + u;
        int right = i + 1;
        int up = i + Steps + 1;
        int diagonal = up + 1;
        triangles[at++] = i;
        triangles[at++] = up;
        triangles[at++] = right;
        triangles[at++] = right;
        triangles[at++] = up;
        triangles[at++] = diagonal;
      }
    }
    // Vertices are assigned before triangles so that every index already refers to an existing
    // vertex when the triangles are set.
    mesh.vertices = vertices;
    mesh.triangles = triangles;
  }

  // Compute only the nearest visible portion of the exact face closest to eye.
  internal void Update(Vector3 eye) {
    // The patch is hidden when the collider is missing, disabled or inactive, or when its nearest
    // point is 10 or more away; ClosestPoint returns the eye itself when the eye is inside, giving
    // a distance of 0.
    if (Owner == null || !Owner.enabled ||
        !Owner.gameObject.activeInHierarchy ||
        Vector3.Distance(eye, Owner.ClosestPoint(eye)) >=
            BoundaryProximityRules.Distance) {
      renderer.enabled = false;
      return;
    }
    Transform transform = Owner.transform;
    Vector3 scale = transform.lossyScale;
    // Absolute values handle mirrored scale, and near-zero scale bails out because later steps
    // divide by the scale.
    scale = new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
    if (scale.x < 0.0001f || scale.y < 0.0001f || scale.z < 0.0001f) {
      renderer.enabled = false;
      return;
    }
    Vector3 size = Owner.size;
    Vector3 center = Owner.center;
    Vector3 localEye = transform.InverseTransformPoint(eye);
    // The thin axis is picked from world widths; for example, size (1,20,30) with scale (2,1,1)
    // gives widths 2,20,30, so the axis is 0, first is 1 and second is 2.
    int thin = BoundaryProximityRules.ThinAxis(
        size.x * scale.x, size.y * scale.y, size.z * scale.z);
    int first = (thin + 1) % 3;
    int second = (thin + 2) % 3;
    float sign = localEye[thin] >= center[thin] ? 1f : -1f;
    // The eye's side chooses the face, with ties going to the positive side, and the face is
    // pushed 0.035 world units outward, converted to local units by dividing by the scale.
    float thinCoordinate = center[thin] + sign *
        (size[thin] * 0.5f + 0.035f / scale[thin]);
    // The face extent is clamped to a ±Distance window around the eye; for example, a face
    // spanning -15..15 with the eye at 12 and scale 1 gives 2..15.
    float minFirst = Mathf.Max(center[first] - size[first] * 0.5f,
        localEye[first] - BoundaryProximityRules.Distance / scale[first]);
    float maxFirst = Mathf.Min(center[first] + size[first] * 0.5f,
        localEye[first] + BoundaryProximityRules.Distance / scale[first]);
    float minSecond = Mathf.Max(center[second] - size[second] * 0.5f,
        localEye[second] - BoundaryProximityRules.Distance / scale[second]);
    float maxSecond = Mathf.Min(center[second] + size[second] * 0.5f,
        localEye[second] + BoundaryProximityRules.Distance / scale[second]);
    // The window is empty when the eye lies beyond a face edge by Distance or more.
    if (minFirst >= maxFirst || minSecond >= maxSecond) {
      renderer.enabled = false;
      return;
    }

    bool visible = false;
    for (int s = 0; s <= Steps; s++) {
      for (int f = 0; f <= Steps; f++) {
        int index = s * (Steps + 1) + f;
        Vector3 point = center;
        point[thin] = thinCoordinate;
        point[first] = Mathf.Lerp(minFirst, maxFirst, (float)f / Steps);
        point[second] = Mathf.Lerp(minSecond, maxSecond, (float)s / Steps);
        vertices[index] = point;
        // UVs are in world-scaled units divided by CellSize, so the tiling repeats every 1.5 world
        // units whatever the scale.
        uv[index] = new Vector2(point[first] * scale[first] /
            BoundaryProximityRules.CellSize, point[second] * scale[second] /
            BoundaryProximityRules.CellSize);
        // Alpha comes from the world distance of each vertex; for example, 2 gives 0.7, and 6
        // gives linear 0.5, which yields 0.35.
        float distance = Vector3.Distance(eye, transform.TransformPoint(point));
        float alpha = BoundaryProximityRules.Alpha(distance);
        colors[index] = new Color(1f, 0.32f, 0.035f, alpha);
        visible |= alpha > 0f;
      }
    }
    mesh.vertices = vertices;
    mesh.uv = uv;
    mesh.colors = colors;
    // Bounds must be recomputed because the vertices moved, otherwise culling would use the
    // previous patch's bounds.
    mesh.RecalculateBounds();
    renderer.enabled = visible;
  }

  internal void Dispose() {
    if (renderer != null) renderer.enabled = false;
    if (visual != null) UnityEngine.Object.Destroy(visual);
    if (mesh != null) UnityEngine.Object.Destroy(mesh);
  }

  /// <summary>
  /// Distance is -1 when the collider is gone, and cameraLayerVisible tests the visual's layer bit
  /// in the camera's culling mask.
  /// </summary>
  internal string Diagnostic(Camera camera) {
    float distance = Owner == null ? -1f : Vector3.Distance(camera.transform.position,
        Owner.ClosestPoint(camera.transform.position));
    return "wall=" + (Owner == null ? "missing" : Owner.name) +
        " distance=" + distance.ToString("F2",
            System.Globalization.CultureInfo.InvariantCulture) +
        " colliderLayer=" + (Owner == null ? -1 : Owner.gameObject.layer) +
        " visualLayer=" + (visual == null ? -1 : visual.layer) +
        " cameraLayerVisible=" + (visual != null &&
            (camera.cullingMask & (1 << visual.layer)) != 0) +
        " enabled=" + (renderer != null && renderer.enabled) +
        " active=" + (visual != null && visual.activeInHierarchy);
  }
}
}
