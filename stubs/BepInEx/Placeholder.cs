// Stand-in for BepInEx: filled in by its owner.
