/*
 * Covers two generators. RoleFeatureMapGenerator scans an assembly for controller actions and
 * writes them as a JSON feature array under the given service name, together with a role map at a
 * fixed path that grants all of them to AppUser. The sequencer test runs two AppDomains, one after
 * the other, against one save file, so each works like a separate process that resumes from what
 * the previous one saved.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Dalsalix.Zalvalor.Infrastructure.Tests
{
    public class GeneratorTests
    {
        [Fact]
        public void GenerateFeatureMap_WritesTheActionsAndARoleMapGrantingThemAll()
        {
            var featureMapPath = Path.GetTempFileName();
            // The role map path is not passed in, so the generator always writes to this one
            // location.
            const string roleMapPath = @"C:\ZALVALOR_CONFIGS\SAA_Services_RoleFeatureMaps.json";

            RoleFeatureMapGenerator.GenerateFeatureMap("ManagementService", typeof(SampleController).Assembly, featureMapPath);

            var features = JArray.Parse(File.ReadAllText(featureMapPath));
            // As the expected pairs show, Controller holds the class name without its Controller
            // suffix, and only these two actions are found.
            Assert.Equal(new[] { "Sample-Context", "Sample-SiteTokenTenant" },
                features.Select(f => f["Controller"] + "-" + f["Action"]).OrderBy(a => a));
            Assert.All(features, f => Assert.Equal("ManagementService", (string)f["Service"]));
            var roleMap = JObject.Parse(File.ReadAllText(roleMapPath));
            Assert.Equal("AppUser", (string)roleMap["RoleName"]);
            // FeatureIds lists the same ids in the same order as the feature array.
            Assert.Equal(features.Select(f => (string)f["Id"]), roleMap["FeatureIds"].ToObject<string[]>());
        }

        [Fact]
        public void GenerateFeatureMap_WithoutServiceName_WritesNothing()
        {
            // Unlike GetTempFileName, this only builds a path and creates no file, so File.Exists
            // can show whether anything was written.
            var featureMapPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("n"));

            // A name that is only whitespace counts as no service name.
            RoleFeatureMapGenerator.GenerateFeatureMap(" ", typeof(SampleController).Assembly, featureMapPath);

            Assert.False(File.Exists(featureMapPath));
        }

        [Fact]
        public void Sequencer_CountsUpBlocksOnSaveAndTheNextProcessResumes()
        {
            var sequenceFile = ConfigurationManager.AppSettings["SequenceSaveFilePath"];
            // File.Delete does nothing when the file is absent; removing it makes the first domain
            // start with no saved sequence.
            File.Delete(sequenceFile);

            // Each AppDomain has its own sequencer, as each process has.
            var first = AppDomain.CreateDomain("first", null, AppDomain.CurrentDomain.SetupInformation);
            // DoCallBack runs the static method synchronously inside the new domain, so the second
            // domain starts only after the first has saved.
            first.DoCallBack(TakeTwoThenSave);
            var second = AppDomain.CreateDomain("second", null, AppDomain.CurrentDomain.SetupInformation);
            second.DoCallBack(TakeTwoThenSave);

            // As traced by the assertions, the first domain gets 1 and 2, the second resumes at 4
            // and 5, and the file ends up holding 5.
            Assert.Equal(new long[] { 1, 2 }, (long[])first.GetData("numbers"));
            Assert.True((bool)first.GetData("blocked"));
            Assert.Equal(new long[] { 4, 5 }, (long[])second.GetData("numbers"));
            Assert.Equal("5", File.ReadAllText(sequenceFile));
            AppDomain.Unload(first);
            AppDomain.Unload(second);
        }

        private static void TakeTwoThenSave()
        {
            var sequencer = SequenceNumberGenerator.Sequencer;
            // The values go into the domain's own data slots, so the test domain can read them
            // through GetData; long[] and bool can cross domains.
            AppDomain.CurrentDomain.SetData("numbers", new[] { sequencer.NextLongNumber, sequencer.NextLongNumber });
            // After BlockAndSave, a further number throws with this exact message; the filter
            // catches only that exception, so any other one escapes and fails DoCallBack.
            sequencer.BlockAndSave();
            try
            {
                var next = sequencer.NextLongNumber;
                AppDomain.CurrentDomain.SetData("blocked", false);
            }
            catch (Exception ex) when (ex.Message == "The current state of the sequencer is closed.")
            {
                AppDomain.CurrentDomain.SetData("blocked", true);
            }
        }
    }
}
