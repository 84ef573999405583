/*
 * Defines the client's sound table as a static array of SoundDef entries. Each entry pairs a
 * dotted id with one or more clip paths in the PerimeterAudio resources folder, an Sfx or Ui mixer
 * bus, and numbers including cooldownMs and maxVoices; some entries also set positional, pitch or
 * layer. A layer names another entry by id, and the .body entries those layers point at are
 * ordinary rows later in the same array. IndexOf maps an id to its array index with a linear scan.
 * Files lists each clip path once and is written out by hand, so a clip added to Sounds needs its
 * own line there too.
 */
namespace Perimeter.Client.Audio
{
    /// <summary>
    /// The client-only sound palette: ids, clip files, fire and explosion bodies, mixer buses,
    /// and volume defaults.
    /// </summary>
    public static class AudioCatalog
    {
        /// <summary>Resources folder holding the clip files.</summary>
        public const string ResourcesFolder = "PerimeterAudio";

        /// <summary>Number of entries in <see cref="Sounds"/>.</summary>
        public const int Count = 48;

        /// <summary>
        /// Looks up a sound's position in Sounds by exact, case-sensitive id. The result is an
        /// array index, so inserting or reordering entries shifts the index of every later sound.
        /// Body layers are named by id in layer and resolve through here, so renaming a body entry
        /// orphans every sound that points at it. Count is a separate constant that has to be kept
        /// equal to Sounds.Length by hand; it is 48 now.
        /// </summary>
        public static int IndexOf(string id)
        {
            // Scans from index 0 and returns at the first entry whose Id equals the argument. If
            // two entries ever shared an id, only the earlier one could be found by id. Matching
            // is exact: IndexOf("ui.click") returns 28, IndexOf("turret.light.body") returns 38
            // after 39 comparisons, and "UI.Click" finds nothing. Each call costs up to
            // Sounds.Length comparisons, 48 with the current table. The loop bound reads
            // Sounds.Length rather than Count, so a Count left out of step with the table does not
            // change what lookups find.
            for (int i = 0; i < Sounds.Length; i++)
                if (Sounds[i].Id == id)
                    return i;
            // Returned for any id with no entry, including a misspelled layer name. Sounds[-1]
            // throws IndexOutOfRangeException, so callers must test for -1 before indexing Sounds
            // with the result.
            return -1;
        }

        /// <summary>Every sound, with its clip variants and an optional body layer.</summary>
        public static readonly SoundDef[] Sounds = new[]
        {
            new SoundDef("turret.light.fire",
                new[] { "cc-by-40/blaster1-contrib-a.ogg", "cc-by-40/blaster2-contrib-a.ogg", "cc-by-40/blaster3-contrib-a.ogg" },
                AudioBus.Sfx, 0.16f, cooldownMs: 90f, maxVoices: 3, positional: true, pitch: 1f, layer: "turret.light.body"),
            new SoundDef("turret.missile.fire",
                new[] { "pd/rocketlaunch03.ogg" },
                AudioBus.Sfx, 0.17f, 90f, 3),
            new SoundDef("turret.autocannon.fire",
                new[] { "pd/machinegunburst01.ogg", "pd/machinegunburst02.ogg" },
                AudioBus.Sfx, 0.10f, 160f, 2),
            new SoundDef("turret.mortar.fire",
                new[] { "pd/howitzerfire01.ogg" },
                AudioBus.Sfx, 0.26f, 80f, 3),
            new SoundDef("mortar.impact",
                new[] { "pd/explosion04.ogg", "pd/explosion05.ogg" },
                AudioBus.Sfx, 0.55f, 70f, 4),
            new SoundDef("unit.fire",
                new[] { "cc-by-30/ccbysmgfire01.ogg" },
                AudioBus.Sfx, 0.12f, 110f, 3),
            new SoundDef("unit.dragoon.fire",
                new[] { "cc-by-40/blaster1-contrib-a.ogg", "cc-by-40/blaster2-contrib-a.ogg", "cc-by-40/blaster3-contrib-a.ogg" },
                AudioBus.Sfx, 0.10f, 105f, 2),
            new SoundDef("unit.warden.charge",
                new[] { "cc0/charging_contrib-b.ogg" },
                AudioBus.Sfx, 0.22f, 900f, 2),
            new SoundDef("unit.warden.fire",
                new[] { "cc-by-40/laserblaster_contrib-c.ogg" },
                AudioBus.Sfx, 0.30f, 200f, 2),
            new SoundDef("unit.death",
                new[] { "pd/explosion02.ogg" },
                AudioBus.Sfx, 0.40f, 90f, 4),

            new SoundDef("enemy.runner.pulse",
                new[] { "cc-by-40/pulsegun_contrib-d.ogg" },
                AudioBus.Sfx, 0.10f, 140f, 3),
            new SoundDef("enemy.brute.gatling",
                new[] { "pd/machinegunburst01.ogg", "pd/machinegunburst02.ogg" },
                AudioBus.Sfx, 0.13f, 130f, 3),
            new SoundDef("enemy.spider.hardpoint",
                new[] { "cc-by-40/laserblaster_contrib-c.ogg" },
                AudioBus.Sfx, 0.14f, 120f, 3),
            new SoundDef("enemy.spitter.fire",
                new[] { "cc-by-40/lighting_gun_contrib-e.ogg" },
                AudioBus.Sfx, 0.20f, 90f, 3),
            new SoundDef("enemy.spitter.impact",
                new[] { "cc0/plasma_explosion_1.ogg", "cc0/plasma_explosion_2.ogg", "cc0/plasma_explosion_3.ogg" },
                AudioBus.Sfx, 0.45f, 80f, 4),
            new SoundDef("enemy.stinger.launch",
                new[] { "pd/rocketlaunch03.ogg" },
                AudioBus.Sfx, 0.18f, 70f, 3),
            new SoundDef("enemy.lancer.launch",
                new[] { "cc-by-40/contrib-c_missile.ogg" },
                AudioBus.Sfx, 0.18f, 70f, 3),
            new SoundDef("missile.impact",
                new[] { "pd/explosion08.ogg" },
                AudioBus.Sfx, 0.50f, 70f, 4),
            new SoundDef("spider.charge",
                new[] { "cc0/charging_contrib-b.ogg" },
                AudioBus.Sfx, 0.30f, 400f, 2),
            new SoundDef("spider.beam",
                new[] { "cc-by-40/force_field_contrib-f.ogg" },
                AudioBus.Sfx, 0.30f, 400f, 2),
            new SoundDef("enemy.death.small",
                new[] { "pd/explosion02.ogg" },
                AudioBus.Sfx, 0.30f, 110f, 4, layer: "explosion.small.body"),
            new SoundDef("enemy.death.large",
                new[] { "pd/explosion07.ogg" },
                AudioBus.Sfx, 0.55f, 110f, 3, layer: "explosion.large.body"),
            new SoundDef("structure.death",
                new[] { "pd/explosion07.ogg" },
                AudioBus.Sfx, 0.60f, 100f, 3, layer: "explosion.large.body"),

            new SoundDef("nuke.commander",
                new[] { "cc-by-30/big_explosion_contrib-g.ogg" },
                AudioBus.Sfx, 0.9f, 0f, 2),
            new SoundDef("nuke.hq",
                new[] { "cc-by-40/nuke_explosion_contrib-h.ogg" },
                AudioBus.Sfx, 1f, 0f, 2, positional: false),

            new SoundDef("build.place",
                new[] { "cc0/weld1.ogg", "cc0/weld2.ogg", "cc0/weld3.ogg", "cc0/weld4.ogg" },
                AudioBus.Ui, 0.5f, 60f, 3, positional: false),
            new SoundDef("reclaim.start",
                new[] { "cc0/contrib-i_teleportation-barrier-sell.ogg" },
                AudioBus.Ui, 0.45f, 500f, 2, positional: false),
            new SoundDef("wave.announce",
                new[] { "cc0/radar_reveal_contrib-j.ogg" },
                AudioBus.Ui, 0.6f, 1000f, 1, positional: false),
            new SoundDef("ui.click",
                new[] { "cc0/beep_contrib-k.ogg" },
                AudioBus.Ui, 0.35f, 40f, 3, positional: false),
            new SoundDef("ui.reject",
                new[] { "cc0/radaroff.ogg" },
                AudioBus.Ui, 0.4f, 200f, 2, positional: false),

            new SoundDef("turret.railgun.fire",
                new[] { "synth/railgun_fire.wav" }, AudioBus.Sfx, 0.16f, 90f, 2),
            new SoundDef("turret.overcharge.fire",
                new[] { "synth/overcharge_fire.wav" }, AudioBus.Sfx, 0.22f, 120f, 2),
            new SoundDef("shield.hit",
                new[] { "synth/shield_hit.wav" }, AudioBus.Sfx, 0.14f, 110f, 3),
            new SoundDef("shield.collapse",
                new[] { "synth/shield_collapse.wav" }, AudioBus.Sfx, 0.5f, 300f, 2),
            new SoundDef("enemy.pulse.impact",
                new[] { "synth/pulse_impact.wav" }, AudioBus.Sfx, 0.08f, 120f, 2),
            new SoundDef("meteor.announce",
                new[] { "synth/meteor_announce.wav" }, AudioBus.Ui, 0.5f, 1000f, 1, positional: false),
            new SoundDef("meteor.impact",
                new[] { "synth/meteor_impact.wav" }, AudioBus.Sfx, 0.6f, 200f, 2),

            new SoundDef("turret.heavylaser.fire",
                new[] { "cc-by-40/blaster1-contrib-a.ogg", "cc-by-40/blaster2-contrib-a.ogg", "cc-by-40/blaster3-contrib-a.ogg" },
                AudioBus.Sfx, 0.20f, 90f, 2, pitch: 0.62f, layer: "turret.heavylaser.body"),
            new SoundDef("turret.light.body",
                new[] { "synth/light_turret_body.wav" }, AudioBus.Sfx, 0.07f, 180f, 2),
            new SoundDef("explosion.small.body",
                new[] { "synth/explosion_small_body.wav" }, AudioBus.Sfx, 0.16f, 150f, 2),
            new SoundDef("explosion.large.body",
                new[] { "synth/explosion_large_body.wav" }, AudioBus.Sfx, 0.26f, 200f, 2),
            new SoundDef("turret.heavylaser.body",
                new[] { "synth/heavy_laser_body.wav" }, AudioBus.Sfx, 0.14f, 90f, 2),
            new SoundDef("tower.ammo.empty",
                new[] { "synth/ammo_empty.wav" }, AudioBus.Sfx, 0.10f, 1500f, 2),
            new SoundDef("power.down",
                new[] { "synth/power_down.wav" }, AudioBus.Ui, 0.35f, 8000f, 1, positional: false),
            new SoundDef("power.up",
                new[] { "synth/power_up.wav" }, AudioBus.Ui, 0.25f, 8000f, 1, positional: false),
            new SoundDef("wave.countdown",
                new[] { "synth/countdown_tick.wav" }, AudioBus.Ui, 0.12f, 500f, 2, positional: false),
            new SoundDef("wave.subwave",
                new[] { "synth/subwave_horn.wav" }, AudioBus.Ui, 0.35f, 3000f, 1, positional: false),
            new SoundDef("alert.hq",
                new[] { "synth/hq_alarm.wav" }, AudioBus.Ui, 0.3f, 15000f, 1, positional: false),
        };

        /// <summary>All distinct clip files of <see cref="Sounds"/>, in order of first use.</summary>
        public static readonly string[] Files =
        {
            "cc-by-40/blaster1-contrib-a.ogg", "cc-by-40/blaster2-contrib-a.ogg", "cc-by-40/blaster3-contrib-a.ogg",
            "pd/rocketlaunch03.ogg",
            "pd/machinegunburst01.ogg", "pd/machinegunburst02.ogg",
            "pd/howitzerfire01.ogg",
            "pd/explosion04.ogg", "pd/explosion05.ogg",
            "cc-by-30/ccbysmgfire01.ogg",
            "cc0/charging_contrib-b.ogg",
            "cc-by-40/laserblaster_contrib-c.ogg",
            "pd/explosion02.ogg",
            "cc-by-40/pulsegun_contrib-d.ogg",
            "cc-by-40/lighting_gun_contrib-e.ogg",
            "cc0/plasma_explosion_1.ogg", "cc0/plasma_explosion_2.ogg", "cc0/plasma_explosion_3.ogg",
            "cc-by-40/contrib-c_missile.ogg",
            "pd/explosion08.ogg",
            "cc-by-40/force_field_contrib-f.ogg",
            "pd/explosion07.ogg",
            "cc-by-30/big_explosion_contrib-g.ogg",
            "cc-by-40/nuke_explosion_contrib-h.ogg",
            "cc0/weld1.ogg", "cc0/weld2.ogg", "cc0/weld3.ogg", "cc0/weld4.ogg",
            "cc0/contrib-i_teleportation-barrier-sell.ogg",
            "cc0/radar_reveal_contrib-j.ogg",
            "cc0/beep_contrib-k.ogg",
            "cc0/radaroff.ogg",
            "synth/railgun_fire.wav",
            "synth/overcharge_fire.wav",
            "synth/shield_hit.wav",
            "synth/shield_collapse.wav",
            "synth/pulse_impact.wav",
            "synth/meteor_announce.wav",
            "synth/meteor_impact.wav",
            "synth/light_turret_body.wav",
            "synth/explosion_small_body.wav",
            "synth/explosion_large_body.wav",
            "synth/heavy_laser_body.wav",
            "synth/ammo_empty.wav",
            "synth/power_down.wav",
            "synth/power_up.wav",
            "synth/countdown_tick.wav",
            "synth/subwave_horn.wav",
            "synth/hq_alarm.wav",
        };
    }
}
