/*
 * End-to-end tests for the SaveTransfer program, each running it in a child process against
 * throwaway folders. Each test builds a fake home holding made-up saves in the Steam or Dreamcast
 * Collection folder layout, runs the program and checks the files it writes under savedata/ in the
 * working directory. Several tests run the program more than once in a row to check how a later
 * run treats output left by an earlier one. The constructor creates the folders and Dispose
 * removes them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace SaveTransfer.Tests
{
    // Each test runs the built program as a user would: HOME at a temp folder of made-up saves,
    // the working directory at another temp folder that receives savedata/.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// A random name under the temp folder keeps tests apart; Dispose deletes this whole tree.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        string Work => Path.Combine(root, "work");
        string SteamFolder => Path.Combine(root, "home", "Documents", "SEGA", "Sonic Adventure DX", "SAVEDATA");
        string CollectionFolder => Path.Combine(root, "home", "Documents", "SEGA", "Dreamcast Collection", "Sonic Adventure DX", "SAVEDATA");
        string Output(string name) => Path.Combine(Work, "savedata", name);

        public ProgramTests() => Directory.CreateDirectory(Work);

        public void Dispose() => Directory.Delete(root, true);

        /// <summary>
        /// Byte j is j + seed, wrapping past 255 through the cast, so seed 7 gives 7, 8, 9… and
        /// different seeds give different contents.
        /// </summary>
        static byte[] Save(int length, int seed) => Enumerable.Range(0, length).Select(j => (byte)(j + seed)).ToArray();

        static void Put(string folder, string name, byte[] data)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, name), data);
        }

        string Run()
        {
            // Runs the built program through dotnet from the test output folder.
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "SaveTransfer.dll"))
            {
                WorkingDirectory = Work,
                RedirectStandardOutput = true,
            };
            start.Environment["HOME"] = Path.Combine(root, "home");
            // Removed so this variable cannot steer the documents lookup away from the fake HOME.
            start.Environment.Remove("XDG_DOCUMENTS_DIR");
            using var process = Process.Start(start);
            // Read all output before waiting, so a full pipe cannot block the child while the test
            // waits.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // Every run must exit with 0, even when it only prints a message.
            Assert.Equal(0, process.ExitCode);
            return output;
        }

        [Fact]
        public void ConvertsRegularSavesInOrderWithChecksum()
        {
            // 1500 bytes, longer than the 1392-byte saves the output is checked against.
            var longSave = Save(1500, 7);
            Put(SteamFolder, "SonicAdventure01.snc", Save(1392, 0));
            Put(SteamFolder, "SonicAdventure02.snc", longSave);

            Run();

            var first = File.ReadAllBytes(Output("SonicDX01.snc"));
            // The first two bytes are overwritten; this pins their value for the seed-0 input.
            Assert.Equal(new byte[] { 0xB1, 0x0F }, first.Take(2));
            Assert.Equal(Save(1392, 0).Skip(2), first.Skip(2));
            var second = File.ReadAllBytes(Output("SonicDX02.snc"));
            // The longer input is cut to 1392 bytes, keeping input bytes 2 to 1391.
            Assert.Equal(1392, second.Length);
            Assert.Equal(longSave.Skip(2).Take(1390), second.Skip(2));
        }

        [Fact]
        public void CopiesChaoGardenOnceAndKeepsAnExistingOne()
        {
            Put(SteamFolder, "SonicAdventureChaoGarden.snc", Save(64, 1));

            Run();
            Assert.Equal(Save(64, 1), File.ReadAllBytes(Output("SONICADVENTURE_DX_CHAOGARDEN.snc")));

            // A changed Chao save on a second run is reported and leaves the first copy untouched.
            Put(SteamFolder, "SonicAdventureChaoGarden.snc", Save(64, 2));
            Assert.Contains("Chao save file was not converted", Run());
            Assert.Equal(Save(64, 1), File.ReadAllBytes(Output("SONICADVENTURE_DX_CHAOGARDEN.snc")));
        }

        [Fact]
        public void FindsSteamFolderFirstThenCollectionFolder()
        {
            // With no saves found, no savedata folder is created.
            Assert.Contains("No save data found", Run());
            Assert.False(Directory.Exists(Path.Combine(Work, "savedata")));

            Put(CollectionFolder, "SonicAdventure01.snc", Save(1392, 1));
            Run();
            Assert.Equal(Save(1392, 1).Skip(2), File.ReadAllBytes(Output("SonicDX01.snc")).Skip(2));

            // With both folders present, the Steam save wins; the old output is deleted so this
            // run writes it again.
            Put(SteamFolder, "SonicAdventure01.snc", Save(1392, 2));
            File.Delete(Output("SonicDX01.snc"));
            Run();
            Assert.Equal(Save(1392, 2).Skip(2), File.ReadAllBytes(Output("SonicDX01.snc")).Skip(2));
        }

        [Fact]
        public void RunningAgainKeepsEarlierSavesAndAddsNoCopies()
        {
            Put(SteamFolder, "SonicAdventure01.snc", Save(1392, 3));
            Put(SteamFolder, "SonicAdventure02.snc", Save(1392, 3));

            // Two identical saves yield one output, and the second is reported as a duplicate.
            Assert.Contains("Duplicate save data found, file not added", Run());
            var firstRun = File.ReadAllBytes(Output("SonicDX01.snc"));

            Run();
            Assert.Equal(new[] { "SonicDX01.snc" }, Directory.GetFiles(Path.Combine(Work, "savedata")).Select(Path.GetFileName));
            Assert.Equal(firstRun, File.ReadAllBytes(Output("SonicDX01.snc")));

            File.Delete(Path.Combine(SteamFolder, "SonicAdventure02.snc"));
            // A save with new contents goes to the next free number; SonicDX01 keeps the first
            // run's bytes.
            Put(SteamFolder, "SonicAdventure01.snc", Save(1392, 4));
            Run();
            Assert.Equal(firstRun, File.ReadAllBytes(Output("SonicDX01.snc")));
            Assert.Equal(Save(1392, 4).Skip(2), File.ReadAllBytes(Output("SonicDX02.snc")).Skip(2));
        }
    }
}
