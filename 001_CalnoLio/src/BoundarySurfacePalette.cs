using HarmonyLib;
using UnityEngine;

namespace CalnoLio {
// Wall rendering palette applied through one renderer slot's property block.
// The slot's original block is captured so Restore can put it back. Shared
// material resources are not modified, so other shared renderers and prefabs
// keep their original look.
internal sealed class BoundarySurfacePalette {
  internal readonly MeshRenderer Owner;
  internal readonly int Slot;
  private readonly bool hadIndexedBlock;
  private readonly MaterialPropertyBlock original = new MaterialPropertyBlock();
  private readonly MaterialPropertyBlock work = new MaterialPropertyBlock();

  internal BoundarySurfacePalette(MeshRenderer owner, int slot) {
    Owner = owner;
    Slot = slot;
    // The slot's block is captured once. An empty block means the slot had none of its own.
    owner.GetPropertyBlock(original, slot);
    hadIndexedBlock = !original.isEmpty;
  }

  internal void Apply(Color top, Color mid, Color bottom) {
    if (Owner == null) return;
    // Apply starts from the current block, so properties already on it survive and only the three
    // sky colours change.
    if (hadIndexedBlock) {
      Owner.GetPropertyBlock(work, Slot);
    } else {
      Owner.GetPropertyBlock(work);
    }
    work.SetColor("SkyTopColor", top);
    work.SetColor("SkyMidColor", mid);
    work.SetColor("SkyBottomColor", bottom);
    Owner.SetPropertyBlock(work, Slot);
  }

  internal void Restore() {
    // The range check guards against the material count having shrunk since construction.
    if (Owner != null && Slot < Owner.sharedMaterials.Length) {
      // null clears the slot's block when there was none originally.
      Owner.SetPropertyBlock(hadIndexedBlock ? original : null, Slot);
    }
  }
}
}
