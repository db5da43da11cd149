/*
 * Defines the fixed set of nine guided creation workflows. Each is an ordered list of steps
 * carrying a key, title, goal, action, button label, evidence kind and instruction text. Small
 * factory helpers stamp the evidence kind: A marks steps detected automatically and R marks steps
 * the user reviews. Check, Save and Test build the closing steps shared by every guide.
 * CreationGuideJournal looks steps up by their keys and uses Hash to fingerprint targets and
 * revisions, so step keys and hashed shapes are effectively part of saved progress.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace JurassicWar.Editor;

/// <summary>
/// Exposes the catalog plus lookup and hashing helpers. Every guide's step list ends with Check,
/// then Save, then Test. Asset guides insert an automatic attach step between Save and Test, so the
/// closing steps are identical in every guide apart from the Save label and that attach step.
/// </summary>
internal static class CreationCatalog
{
    /// <summary>
    /// Nine guides with distinct ids, which Get relies on. The first four come from AssetGuide and
    /// share one step sequence, differing only in id, text and family noun. The other five pass
    /// false where AssetGuide passes true, start with an automatic "map" step (completed from
    /// Ready["map"], not a review) and call Save(false). Keys such as map, check, save and test
    /// repeat across guides, but the journal prefixes each receipt key with the guide id, so they
    /// are tracked separately. Renaming an id or step key makes previously stored receipts stop
    /// matching.
    /// </summary>
    internal static readonly CreationDefinition[] All = [AssetGuide("assets", "Asset pack creation", "Build a reusable collection of artwork, sounds and world assets.", "asset"),
        AssetGuide("units", "Unit creation", "Create a distinct playable unit with artwork, stats and sound.", "unit"),
        AssetGuide("buildings", "Building creation", "Create a building with readable stages and compatible production.", "building"),
        AssetGuide("wildlife", "Wildlife & scenery", "Create creatures, trees and world decorations.", "wildlife / scenery"),
        new("tiles", "Tiles & terrain", "Build joined terrain patterns from Jurassic War's original tile library.", "map", false,
            ["Ground materials", "Joined edges", "Walkable routes"],
            A("map", "Choose a working map", "Create a world for your terrain pattern.", "map", "Create / open a map",
                "Create a map or open a saved .jwmap.",
                "The editor supports patterns made from original tiles; importing newly painted terrain tile artwork is not supported."),
            R("material", "Choose the ground material", "Use the correct material and edge family.", "terrain", "Open terrain library",
                "Filter the terrain assets by material family or tile number.",
                "Pick from map to match nearby terrain. Inspect the chosen thumbnail before painting."),
            R("compose", "Compose a terrain pattern", "Make the patch fit the surrounding world.", "selection", "Select a terrain area",
                "Use Paint brush for individual tiles, or Select area for a larger patch.",
                "Paint selection applies the library tile. Copy and paste a selected tile pattern to reuse it within compatible terrain sets."),
            R("joins", "Review transitions & joins", "Connect water, cliffs and clear ground deliberately.", "generate", "Generate terrain in selection",
                "Select a region before generating terrain, then inspect the preview and accept a fitting result.",
                "Review the boundary as well as the center. Avoid grass fragments in cliffs and broken banks."),
            R("routes", "Check routes and building room", "A good-looking patch also needs to work in play.", "starts", "Open starts & routes",
                "Inspect player routes and room around bases. Water, cliffs and lava affect movement.",
                "Keep goals, supplies and starts reachable. Review in the game when terrain changes movement."),
            Check(), Save(false), Test()),
        new("maps", "Map creation", "Build a readable world, starting armies and a playable challenge.", "map", false,
            ["Landscape", "Tribal starts", "Play & refine"],
            A("map", "Create the world", "Begin with a landscape that supports your idea.", "map", "Create / open a map",
                "Create a blank or generated map, or open a saved map.",
                "Use generator previews and several seeds; accept only a landscape that fits your intended routes."),
            R("identity", "Name the world", "Explain what makes this map distinctive.", "details", "Edit map properties",
                "Set the map name, description, terrain set and camera starts."),
            R("terrain", "Shape the terrain", "Give players readable routes and room to act.", "terrain", "Edit terrain",
                "Review paths, resources, beaches and cliffs.",
                "Use selected-region generation for local improvements, then inspect joins and clearings."),
            R("starts", "Place starting armies", "Give each intended tribe a living, usable start.", "starts", "Edit player & AI starts",
                "Place armies and bases on suitable ground.",
                "Check routes, opening cameras and space for construction. Lobby settings can affect armies and food."),
            R("atmosphere", "Review resources & atmosphere", "Support the challenge with sensible supplies.", "details", "Edit food & map settings",
                "Review food, hunting access and starting conditions.",
                "Keep visual detail and weather readable; avoid blocking important routes with decoration."),
            R("events", "Review optional events & rules", "Use scripts and custom rules where they help.", "events", "Open scripted events",
                "Add or review events, spell rules and tribe profiles.",
                "Keeping the original rules and no events is a valid choice."),
            Check(), Save(false), Test()),
        new("spells", "Spells & animations", "Create an effect animation and tune its original spell rules.", "spark", false,
            ["Original effect", "Custom frames", "Mana & timing"],
            A("map", "Choose the working world", "Keep effect rules and artwork together.", "map", "Create / open a map",
                "Open the map that will use the spell animation."),
            R("effect", "Choose an original effect", "Work within the spell's target and lifetime rules.", "spells", "Open spell editor",
                "Choose the spell and preview its original animation.",
                "The original effect slot controls target and lifetime. New artwork does not invent a new spell behavior."),
            R("art", "Create the custom animation", "Build a clear effect from ordered frames.", "spells", "Open spell animation tools",
                "Use Create / edit animation in the spell editor.",
                "Import PNG frames or a sprite sheet, or paint blank frames. Set order, duration and alignment.",
                "Save & use in world attaches the animation pack."),
            R("rules", "Tune mana & power", "Make the effect usable by its intended casters.", "spells", "Edit spell rules",
                "Review unlock mana, mana cost and power.",
                "Keep the spell variant, then Apply to world. Check tribal availability where relevant."),
            R("casters", "Assign the spell to casters", "Use the effect with original and custom units.", "tribes", "Open caster assignments",
                "In Tribe Studio → Magic, enable Custom spell availability, then check the effect under Elf, Wizard, Warlock or Ranger. Keep this tribe profile → Apply to world.",
                "Custom caster units inherit the spell list of their Behaviour template and tribe. Choose their variant under Roster after attaching the pack. Original casters of that tribe use the same list.",
                "Maximum MP must meet the spell's unlock threshold and current MP must cover its cost. Effects remain in their supported caster family; Ranger also supports Resuscitation. A custom variant tunes an existing effect slot and does not add a seventeenth spell or assign magic to a dinosaur/human-fighter template."),
            R("preview", "Review the result", "Check readability, placement and timing.", "spells", "Preview the spell animation",
                "Play, pause and scrub the animation.",
                "Review every frame and the transition at the end. Test actual targeting in the game."),
            Check(), Save(false), Test()),
        new("tribes", "Tribe creation", "Build a tribal identity, roster and magic profile.", "flag", false,
            ["Heritage", "Custom roster", "Food & magic"],
            A("map", "Choose the working world", "Keep tribe profiles with the map that uses them.", "map", "Create / open a map",
                "Open a map. Attach compatible asset packs before choosing their roster variants."),
            R("identity", "Name the tribe", "Give an original tribe slot a distinct identity.", "tribes", "Open tribe editor",
                "Choose the inherited tribe slot, then name the tribe and describe its strengths.",
                "Keep this tribe profile, then Apply to world."),
            R("roster", "Review the roster", "Choose training access and compatible variants.", "tribes", "Edit tribal roster",
                "In Roster, choose specialist training buildings, core construction buildings, barracks recruits and armory items using their separate override checkboxes. Enable an override and uncheck entries to disable them; an empty group disables all its recipes.",
                "Core choices include Sanctuary, Barracks, Armory A, Armory B and Food-storage. Both armories use the selected item list. Barracks recruits are Commoner, Muscle-man and Warrior. Existing placed buildings remain even when construction is disabled.",
                "Choose unit and building variants from attached packs, or keep originals. Custom output on an independent producer takes priority over tribe roster variants. Training keeps original levels. Independent assets can set build/recruit food cost, and a trainer can override its produced-unit cost in Unit & World Creation Studio; blank values inherit the original cost. Keep this tribe profile → Apply to world → save/playtest."),
            R("food", "Review starting food", "Make opening resources fit the intended challenge.", "tribes", "Edit tribe food",
                "Use inherited or custom starting food.",
                "Campaign mission food overrides take priority. Keep and apply the profile after edits."),
            R("magic", "Review spell availability", "Ensure casters can unlock the intended effects.", "tribes", "Edit tribe magic",
                "Review spell availability for each supported caster family.",
                "An enabled spell also needs enough maximum mana. Keep and apply the profile."),
            Check(), Save(false), Test()),
        new("events", "Scripted event creation", "Build conditions and ordered actions that players can understand.", "spark", false,
            ["Condition", "Ordered actions", "Test the trigger"],
            A("map", "Choose the working world", "Build events into a playable map.", "map", "Create / open a map",
                "Open the map that will use the event."),
            R("plan", "Plan the trigger", "Choose what should happen and why.", "selection", "Select a trigger area",
                "Select a terrain region for an area or discovery event.",
                "Timer and building-count conditions use their own scope and do not require an area.",
                "Decide which tribe activates it, whether it repeats and how the player learns about it."),
            R("condition", "Create the condition", "Make activation deliberate and predictable.", "events", "Open event conditions",
                "Add an area, discovery, timer, building-count or other event, for example when the match starts or a chosen unit dies.",
                "Give it a clear name and set tribe, counts and timing."),
            R("actions", "Build the action sequence", "Show the result in a readable order.", "events", "Edit event actions",
                "Add and arrange messages, fog, victory, weather, camera, sound, spawn, food, orders, diplomacy or cinematic actions.",
                "Check targets and resources. Each event supports up to eight actions; more than four need game 1.12.140.",
                "Apply changes to keep the event."),
            R("review", "Review the sequence", "Check repetition, timing and player feedback.", "events", "Review scripted events",
                "Read the event summaries and the order of actions.",
                "Review both activation and non-activation. Test repeating conditions becoming false and true again."),
            Check(), Save(false), Test())];
    /// <summary>
    /// Builds a step whose completion is read from CreationState.Ready under the step key, and
    /// which the journal refuses to record manually. A key absent from Ready reads as false, so the
    /// step simply stays incomplete rather than failing. The trailing strings are passed through as
    /// the step's instructions in order.
    /// </summary>
    static CreationStep A(string key, string title, string goal, string action, string label, params string[] instructions) =>
        new(key, title, goal, action, label, CreationEvidence.Automatic, instructions);
    /// <summary>
    /// Builds a review step. It counts as done only when the journal holds a receipt matching the
    /// current revision. For example, an "art" step recorded at revision X stops counting once the
    /// state reports revision Y; recording again stores Y.
    /// </summary>
    static CreationStep R(string key, string title, string goal, string action, string label, params string[] instructions) =>
        new(key, title, goal, action, label, CreationEvidence.Review, instructions);
    /// <summary>
    /// Shared authoring-check step keyed "check" with Check evidence. Because its evidence is not
    /// Automatic, the journal treats it like a review: it needs a receipt for the current revision,
    /// and Record refuses it while the state reports a Problem.
    /// </summary>
    static CreationStep Check() => new("check", "Check your creation", "Repair authoring errors before saving or testing.", "check", "Check this creation", CreationEvidence.Check,
        ["Run the check for the current creation.", "Repair any reported errors, then check again. A check verifies authoring, not gameplay quality."]);
    /// <summary>
    /// Automatic step keyed "save", so completion comes from Ready["save"]. The flag only switches
    /// the label and first instruction: true gives "Save asset pack" with the .jwassets text, and
    /// false gives "Save map" with the .jwmap text. The last instruction is shared. AssetGuide
    /// passes true and every other guide passes false.
    /// </summary>
    static CreationStep Save(bool asset) => A("save", "Save your work", "Keep a standalone file and its exact dependencies.", "save",
        asset ? "Save asset pack" : "Save map", asset ? "Save a named .jwassets pack. Keep originals and experiments in separate files." : "Save a .jwmap. Attached packs travel with it in the Assets folder.",
        "The guide detects the saved current version. Canceled saves do not complete this step.");
    /// <summary>
    /// Review step keyed "test", which the journal special-cases. Its receipt key also hashes
    /// TestTarget. Its stored revision combines Revision with TestRevision when the latter is
    /// non-empty. Both Done and Record require Ready["testable"], so a receipt alone is not enough
    /// while the map is not testable.
    /// </summary>
    static CreationStep Test() => R("test", "Try it in the game", "Judge the actual result in Jurassic War.", "test", "Playtest the map",
        "Save and, for assets, attach the current pack to a playable map.",
        "Test movement, visibility, combat and the intended behavior. Use Run latest edits after a change.",
        "Record your review after playing. Launching a test never completes this step.");
    /// <summary>
    /// Builds one asset-pack guide. The family noun is spliced into two strings of the family step;
    /// for example, "unit" yields the label "Choose / add unit" and the instruction "Add a unit".
    /// Steps run name, family, art, properties, audio, check, save, attach, test, and the fifth
    /// constructor argument is true, unlike the map-based guides. The attach step is automatic, so
    /// it completes only from Ready["attach"], whatever its instruction text says.
    /// </summary>
    static CreationDefinition AssetGuide(string id, string title, string description, string family) => new(
        id, title, description, "page", true, ["Native family", "Artwork & animation", "Game-ready pack"],
        R("name", "Name the asset pack", "Give this collection a clear identity.", "details", "Edit pack details", "Use New pack or Open pack in the Creation Studio.", "Give the pack a name and description. Save your work before starting a different pack."),
        R("family", "Choose the behavior family", "Start from the original behavior that fits your idea.", "family", "Choose / add " + family, "Add a " + family + " and give it a distinct name.", "Choose New asset… and select a family and template, then Create asset. Human fighters include Commoner, Muscle-man and Warrior; Casters & ranger includes Elf, Wizard, Warlock and Ranger; Dinosaurs includes Velociraptor through Dilophosaurus. Constructor is in Support. Keep New independent asset selected to coexist with originals.", "For a custom critter choose New asset… → Wildlife & plants, then Tyrannosaurus through Cur and New independent asset. In Asset, Passive wildlife · roam without attacking supports animal templates 14–23; plants use their original behaviour. Add artwork, stats and private sounds, save the pack, attach it and place it from the map gallery.", "The family supplies movement, equipment, spells and footprint. Artwork alone cannot turn a dinosaur into a caster. Choose the family before importing frames. To change an existing creation's family, use Create compatible family copy… in Asset; the original stays intact and incompatible artwork, stats, sounds or production links are rejected."),
        R("art", "Create or review the artwork", "Make the creation readable at game scale.", "art", "Open artwork & animation", "Pick a pose, then draw pixels, import PNG artwork or create a timed loop.", "Review all relevant poses, including construction or death where supported. Unedited poses inherit original artwork.", "Check the original palette, transparent background, anchors, mirrored view and collision footprint."),
        R("properties", "Tune the properties", "Make the creation serve its intended role.", "properties", "Edit properties & stats", "Set HP, mana, attack, defense and vision, or keep the inherited stats. Initial mana must fit within maximum mana.", "To train a custom unit, add an independent unit and its compatible independent building to the SAME pack. Select the building, expand Production & cost, choose the unit in Compatible custom output, then Keep valid draft. Add missing producer can create or select the matching producer for an independent creation. Barracks trains Commoner, Muscle-man and Warrior; specialist buildings train their matching family. Only one explicit custom output can be assigned per producer; tribe roster variants can cover its other families.", "To add a custom building to a sanctuary's construction chain, add an independent Constructor and building in the same pack. Select Constructor → Production & cost → Compatible custom output → building → Keep valid draft. Select independent Sanctuary → Compatible custom output → that Constructor → Keep valid draft. Save and attach the pack, then use the sanctuary/constructor roster variants in Tribe Studio or place the custom Sanctuary. Sanctuaries produce Constructors; direct building buttons are not supported.", "For map-wide recruitment choose the unit's family variant in Tribe Studio → Roster, enable its training building and keep/apply the profile. For wildlife, review Passive wildlife, combat matchups and Carried food. Enter 0–65535 food for an independent animal, or leave it blank to inherit. Each new life and respawn starts with that amount. In Sounds, set Applies to → This asset · private for separate voices; assign each selection variation you want to replace."),
        R("audio", "Review animation & sound", "Check timing, alignment and sound in context.", "audio", "Open sounds", "Preview timed artwork and both facing directions in Artwork & animation.", "Import or review sounds, or deliberately keep originals. Private sounds require an independent asset.", "Keep loops readable and avoid distracting repeated sounds."),
        Check(), Save(true),
        A("attach", "Use it in a map", "Attach the exact saved pack, then place the creation.", "attach", "Use saved pack in this map", "Create or open a map if needed.", "Use saved pack in this map saves and attaches the pack. In a Creation Studio connected to the map, Save & place in map also readies the selected creation for placement. Select attached creations from the asset gallery.", "The step completes only when the current saved pack version is attached to the active map."),
        Test());

    /// <summary>
    /// Finds a guide by exact, case-sensitive id. Single throws InvalidOperationException when
    /// nothing matches; for example, Get("unit") fails because the id is "units". It would also
    /// throw if two guides shared an id.
    /// </summary>
    internal static CreationDefinition Get(string id) => All.Single(g => g.Id == id);
    /// <summary>
    /// Serializes the value to UTF-8 JSON with default System.Text.Json options, hashes it with
    /// SHA-256 and returns the 32-byte digest as 64 uppercase hex characters. That is the format
    /// the journal validates and compares with ordinal equality. A string is hashed as its quoted
    /// JSON form and an anonymous object by its public properties, so equal inputs yield equal
    /// hashes.
    /// </summary>
    internal static string Hash(object value) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)));
}
