/*
 * Checks that species and biome configs load into a Catalogue, first from inline text in the
 * game's config format and then from the shipped GameData folder. Cfg copies a ConfigNode into the
 * mod's CfgNode, and Load takes the species nodes, the biome nodes and a third argument given as
 * null.
 */
using System.Collections.Generic;
using System.Linq;
using KerbinFauna.Logic;
using Xunit;

namespace KerbinFauna.Tests
{
    public class CatalogueTests
    {
        // The game hands each node over as a ConfigNode; the mod reads it as a CfgNode.
        static CfgNode Cfg(ConfigNode n)
        {
            // Values are copied in the node's order, then child nodes recursively, so nested
            // blocks such as HABITAT reach the catalogue.
            var c = new CfgNode { Name = n.name, Source = "test" };
            foreach (ConfigNode.Value v in n.values) c.Values.Add(new KeyValuePair<string, string>(v.name, v.value));
            foreach (ConfigNode child in n.nodes) c.Nodes.Add(Cfg(child));
            return c;
        }

        const string Text = @"
FAUNA_BIOMES
{
    body = Kerbin
    Grasslands = terrestrial, open   // plains
    Shores = terrestrial, coast
}
FAUNA_SPECIES
{
    name = strider
    title = Strider
    diet = Grazer
    size = 1.2, 1.8, 2.4
    HABITAT
    {
        tags = open
        density = 2
        maxAltitude = 1500
    }
}
";

        [Fact]
        public void ReadsASpeciesConfigInTheGameTextFormat()
        {
            ConfigNode root = ConfigNode.Parse(Text);
            var cat = new Catalogue();
            cat.Load(root.GetNodes("FAUNA_SPECIES").Select(Cfg), root.GetNodes("FAUNA_BIOMES").Select(Cfg), null);

            SpeciesDef s = Assert.Single(cat.Species);
            Assert.Equal("Strider", s.Title);
            // Length is the last of the three size numbers, 2.4.
            Assert.Equal(2.4, s.Length, 6);
            Assert.True(cat.CanLiveOn(s, "Kerbin"));
            // Grasslands carries the open tag the habitat asks for, giving density 2 at 100.
            // Shores is coast only and gets 0, and 2000 is above maxAltitude 1500 and also gets 0.
            Assert.Equal(2, cat.Density(s, "Kerbin", "Grasslands", 100, 0));
            Assert.Equal(0, cat.Density(s, "Kerbin", "Shores", 100, 0));
            Assert.Equal(0, cat.Density(s, "Kerbin", "Grasslands", 2000, 0));
        }

        [Fact]
        public void TheShippedSpeciesLoadWithoutWarnings()
        {
            string dir = System.AppContext.BaseDirectory;
            while (!System.IO.Directory.Exists(System.IO.Path.Combine(dir, "GameData"))) dir = System.IO.Path.GetDirectoryName(dir);
            var db = new GameDatabase();
            db.LoadDirectory(System.IO.Path.Combine(dir, "GameData"));
            var cat = new Catalogue();
            cat.Load(db.GetConfigNodes("FAUNA_SPECIES").Select(Cfg), db.GetConfigNodes("FAUNA_BIOMES").Select(Cfg), null);

            Assert.Empty(cat.Warnings);
            // The shipped set must hold 15 species, and each must be able to live on Kerbin.
            Assert.Equal(15, cat.Species.Count);
            Assert.All(cat.Species, s => Assert.True(cat.CanLiveOn(s, "Kerbin")));
        }
    }
}
