/*
 * Fills the skill registry with the built-in skills, each described by a SkillInfo that carries
 * its id, texts, parameters with their defaults and a Create delegate turning filled-in arguments
 * into a skill object. Most entries are flagged ForDevelopers; collect, gather and plant also
 * carry titles, start texts, form hints and suggestion lists for the form. Lookups such as the
 * nearest target or the point ahead run inside Create, so they see the world as it is when the
 * skill is built, not when it is registered. Plant feeds both Create and Preview of the plant
 * skill, and Ahead serves move_to and place.
 */
using System.Linq;
using AutoVerk.Engine;
using AutoVerk.Game;
using AutoVerk.Skills.Basic;
using AutoVerk.Skills.Farm;
using UnityEngine;

namespace AutoVerk.Skills
{
    /// <summary>
    /// Holds no state of its own; everything it knows lives in the delegates handed to the
    /// registry.
    /// </summary>
    internal static class Builtins
    {
        public static void Register()
        {
            // The third argument of Param.Number is the default, so an empty form waits 3 seconds.
            Registry.Register(new SkillInfo { Id = "wait", Description = "Do nothing for some seconds.",
                Params = { Param.Number("seconds", "how long", 3) },
                Create = a => new Wait(a.Number("seconds")),
                ForDevelopers = true });

            // The target is fixed once, from where the player stands and faces when the skill is
            // created; it does not follow the player while walking.
            Registry.Register(new SkillInfo { Id = "move_to", Description = "Walk or run straight ahead some metres.",
                Params = { Param.Number("ahead", "metres in front of you", 10), Param.Bool("run", "run instead of walking") },
                Create = a => new MoveTo(Ahead(a.Number("ahead")), name: null, run: a.Bool("run")),
                ForDevelopers = true });

            Registry.Register(new SkillInfo { Id = "equip", Description = "Equip an item from the inventory.",
                Params = { Param.Item("item", "item id, like AxeStone") },
                Create = a => new Equip(a.Item("item")),
                ForDevelopers = true });

            Registry.Register(new SkillInfo { Id = "rest", Description = "Stand still until stamina is full.",
                Create = _ => new Rest(),
                ForDevelopers = true });

            // Any target value other than "tree" falls through to the enemy search, so "enemy" is
            // only the other listed choice, not a checked one.
            Registry.Register(new SkillInfo { Id = "strike", Description = "Swing the weapon in hand at the nearest enemy or tree in reach until it falls.",
                Params = { Param.Choice("target", "what to strike", new[] { "enemy", "tree" }), Param.Number("radius", "metres", 4) },
                Create = a =>
                {
                    float radius = a.Number("radius");
                    // The cast gives both branches of the conditional the same type, Component.
                    Component target = a.Text("target") == "tree"
                        ? Senses.Nearest<TreeBase>(radius)
                        : (Component)Senses.Nearest<Character>(radius, Senses.IsEnemy);

                    // With nothing in the radius the target is null, and Strike receives it
                    // unchanged.
                    return new Strike(target);
                },
                ForDevelopers = true });

            // The out variable is assigned by Rocks.Find before the second argument is read,
            // because C# evaluates arguments left to right, so Mine gets the rock and the one part
            // of it nearest the player.
            Registry.Register(new SkillInfo
            {
                Id = "mine",
                Description = "Break the nearest rock in reach with the pickaxe in hand, one part of a big one.",
                Params = { Param.Number("radius", "metres", 4) },
                Create = a => new Mine(Rocks.Find(Senses.Player.transform.position, a.Number("radius"), out var part), part),
                ForDevelopers = true
            });

            // The place point is computed like move_to's, 2 metres ahead by default.
            Registry.Register(new SkillInfo
            {
                Id = "place",
                Description = "Place a piece from the tool in hand a few metres ahead.",
                Params = { Param.Text("piece", "piece id, like wood_floor"), Param.Number("ahead", "metres in front of you", 2) },
                Create = a => new Place(a.Text("piece"), Ahead(a.Number("ahead"))),
                ForDevelopers = true
            });

            // Suggestions are the distinct prefab names of drops within 30 m that are not pieces,
            // sorted by name; the empty default reaches Collect, which treats an empty item as
            // anything.
            Registry.Register(new SkillInfo
            {
                Id = "collect",
                Title = "Pick up items",
                Doing = "Picking up",
                StartText = "Start picking up",
                Description = "Picks up the items lying around you: everything, or one kind.",
                Params =
                {
                    Param.Number("radius", "metres", 10)
                        .Shows("Radius", hint: _ => "metres around you"),
                    Param.Item("item", "only this item, like Wood", "")
                        .WithSuggestions(
                            () => Senses.Around<ItemDrop>(30)
                                .Where(d => !d.IsPiece())
                                .Select(d => Utils.GetPrefabName(d.gameObject))
                                .Distinct().OrderBy(n => n),
                            "Anything")
                        .Shows("Item", hint: _ => "or one kind only"),
                },
                Create = a => new Collect(a.Number("radius"), a.Item("item")),
            });

            // The plants hint follows the value: empty means crops and seeds, "@wild" means wild
            // plants, anything else one kind; "@wild" is always offered first, before ripe kinds
            // found within 50 m.
            Registry.Register(new SkillInfo
            {
                Id = "gather",
                Title = "Gather plants",
                Doing = "Gathering",
                StartText = "Start gathering",
                StopNote = "Stop keeps what's gathered.",
                Description = "Picks what's ripe around you: everything you can plant, everything wild, or one kind.",
                Params =
                {
                    Param.Item("plants", "what the plants give, like Raspberry; @wild for every wild one", "")
                        .WithSuggestions(() => new[] { "@wild" }.Concat(PlantData.RipeAround(50)),
                                         "Everything plantable")
                        .WithNames(Gather.What)
                        .Shows("Plants", hint: v => v.Text("plants") == "" ? "crops and seeds"
                                                  : v.Text("plants") == "@wild" ? "berries, mushrooms, thistle"
                                                  : "only this kind"),
                    Param.Number("radius", "metres", 20)
                        .Shows("Radius", hint: _ => "metres around you"),
                    Param.Bool("loose", "Pick up stones and wood")
                        .Shows("Also", hint: _ => "lying around"),
                },
                Summary = Gather.Summary,
                Create = a => new Gather(a.Item("plants"), a.Number("radius"), a.Bool("loose")),
                Preview = a => new Gather(a.Item("plants"), a.Number("radius"), a.Bool("loose")).Preview(),
            });

            // Seed, count, line and layout are shown only while no saved field is picked, since a
            // saved field keeps its crop and size; the Delete button appears only in the opposite
            // case.
            Registry.Register(new SkillInfo
            {
                Id = "plant",
                Title = "Plant a field",
                Doing = "Planting",
                StartText = "Start planting",
                StopNote = "Stop keeps what's planted. You can fill the rest later.",
                Description = "Clears the ground, tills it with the Cultivator and sows your crop.",
                Params =
                {
                    Param.Item("seed", "what to plant", "")
                        .WithSuggestions(PlantData.SeedsCarried)
                        .Shows("Seeds", "Crop", v => $"{Senses.Count(v.Item("seed"))} in your pack")
                        .ShownWhen(NewField),
                    Param.Text("field", "or fill up a saved one", "")
                        .WithSuggestions(Fields.Names, "New field")
                        .Shows("Field", "Field", v => NewField(v) ? "or pick a saved one" : "keeps its crop and size")
                        .WithButton("Delete", v => Fields.Delete(v.Text("field")), v => !NewField(v), confirm: true, clears: true),
                    Param.Number("count", "spots in a new field", 20)
                        .Shows("Spots", "Field", _ => "plants in total")
                        .ShownWhen(NewField),
                    Param.Number("line", "spots per line", 10)
                        .Shows("Per row", "Field", v => PlantField.Rows(v) is int rows ? $"= {rows} row{(rows == 1 ? "" : "s")}" : "")
                        .ShownWhen(NewField),
                    Param.Choice("layout", "how the lines sit", new[] { "staggered", "grid" })
                        .Shows("Rows", "Field", v => v.Text("layout") == "grid" ? "spots lined up across rows" : "every other row shifted half a spot")
                        .ShownWhen(NewField),
                    Param.Bool("stones", "Pick up loose stones", true)
                        .Shows("Stones", "Clear the ground first", _ => "on each spot"),
                    Param.Bool("rocks", "Break rocks in the way")
                        .Shows("Rocks", "Clear the ground first", _ => "uses your pickaxe"),
                },
                Summary = PlantField.Summary,
                Create = Plant,
                Preview = a => Plant(a).Preview(),
            });

            // FightBack is registered as the reflex object itself, not through a SkillInfo.
            Registry.Register(new FightBack());
        }

        /// <summary>The first choice of the form, and what the rest is ready to show.</summary>
        private static bool NewField(FormValues v) => v.Text("field") == "";

        /// <summary>Used twice on purpose: the preview must build exactly what Start would, or it's making promises the run keeps differently.</summary>
        private static PlantField Plant(Args a) => new PlantField(
            a.Item("seed"), a.Text("field"), (int)a.Number("count"), (int)a.Number("line"),
            a.Text("layout") == "staggered", a.Bool("stones"), a.Bool("rocks"));

        /// <summary>
        /// Adds the player's forward direction scaled by metres to the player's position: standing
        /// at (5, 0, 5) facing +x with 2 metres gives (7, 0, 5); a negative value gives a point
        /// behind.
        /// </summary>
        private static Vector3 Ahead(float metres)
        {
            var player = Senses.Player;
            return player.transform.position + player.transform.forward * metres;
        }
    }
}
