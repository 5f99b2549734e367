/*
 * Copies and converts save files from one of two folders under the user's Personal folder into a
 * "savedata" folder in the current directory. ConvertSave picks the source folder and copies the
 * Chao Garden file once. It then fills the shared saves list, first with saves already in the
 * local folder, then with each source save cut to 1392 bytes and given a fresh checksum. AddSave
 * drops byte-identical entries, and the list is written back in order as SonicDX01, SonicDX02 and
 * so on.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace SaveTransfer
{
    static class Program
    {
        /// <summary>
        /// ConvertSave fills this before AddSave or CheckSaveDuplicate read it, and the order of
        /// its entries decides the output file numbers.
        /// </summary>
        static List<byte[]> saves;
       

        /// <summary>
        /// Starts at 65535 and XORs in each byte from offset 4 through 1391. Each byte is followed
        /// by eight right shifts, with 33800 XORed in after any shift whose dropped bit was 1, and
        /// the complement is returned. data must hold at least 1392 bytes. Bytes 0 to 3 are left
        /// out, so writing the result into bytes 0 and 1 does not change it.
        /// </summary>
        static ushort CalcSaveChecksum(byte[] data)
        {
            var output = UInt16.MaxValue;
            for (int i = 4; i < 1392; ++i)
            {
                output ^= data[i];
                for (int bit = 0; bit < 8; ++bit)
                {
                    output = (output & 1) != 0
                        ? (ushort)((output >> 1) ^ 33800)
                        : (ushort)(output >> 1);
                }
            }

            return (ushort)~output;
        }

        /// <summary>
        /// Compares byte by byte for exact equality; arrays of different lengths never match.
        /// </summary>
        static bool Compare(byte[] a1, byte[] a2)
        {
            if (a1.Length != a2.Length)
                return false;

            for (int i = 0; i < a1.Length; i++)
                if (a1[i] != a2[i])
                    return false;

            return true;
        }
        
        /// <summary>
        /// Scans saves in order, so each call costs one comparison per stored save.
        /// </summary>
        static bool CheckSaveDuplicate(byte[] file)
        {
            foreach (var save in saves)
            {
                if(Compare(file, save))
                {
                    Console.WriteLine("Duplicate save data found, file not added");
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Keeps the first copy of identical data; later copies are reported and skipped.
        /// </summary>
        static void AddSave(byte[] file)
        {
            if(!CheckSaveDuplicate(file))
            {
                saves.Add(file);
            }
        }

        static void ConvertSave()
        {
            saves = new List<byte[]>();

            var currentPath = Environment.CurrentDirectory;
            var DXSteamPath = Path.Combine(new string[]
            {
                    Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                    "SEGA",
                    "Sonic Adventure DX",
                    "SAVEDATA"
            });

            var DXDCPath = Path.Combine(new string[]
            {
                    Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                    "SEGA",
                    "Dreamcast Collection",
                    "Sonic Adventure DX",
                    "SAVEDATA"
            });

            // The first folder wins when both exist; the second is used only when the first is
            // missing.
            string saveFolder = DXSteamPath;

            bool FoundSave = false;

            if (Directory.Exists(DXSteamPath))
            {
                Console.WriteLine("Found Steam saves at " + DXSteamPath);
                FoundSave = true;
            }
            else if (Directory.Exists(DXDCPath))
            {
                Console.WriteLine("Found Dreamcast Collection saves" + DXDCPath);
                saveFolder = DXDCPath;
                FoundSave = true;
            }

            if(!FoundSave)
            {
                Console.WriteLine("No save data found");
                return;
            }

            //convert as well as copy over files we already converted.

            if (!Directory.Exists(Path.Combine(Environment.CurrentDirectory, "savedata")))
                Directory.CreateDirectory(Path.Combine(Environment.CurrentDirectory, "savedata"));

            // Checked first because File.Copy without overwrite would throw if the target already
            // existed.
            if (File.Exists(Path.Combine(currentPath,"savedata", "SONICADVENTURE_DX_CHAOGARDEN.snc")))
            {
                 Console.WriteLine("The Chao save file was not converted because your SADX 2004 savedata folder already contains a Chao save file.");
            }
            else if(File.Exists(Path.Combine(saveFolder, "SonicAdventureChaoGarden.snc")))
            {
                Console.WriteLine("Copying Chao Garden file...");
                Console.WriteLine(Path.Combine(saveFolder, "SonicAdventureChaoGarden.snc") + " > " + Path.Combine(Environment.CurrentDirectory, "savedata", "SONICADVENTURE_DX_CHAOGARDEN.snc"));
                File.Copy(Path.Combine(saveFolder, "SonicAdventureChaoGarden.snc"), Path.Combine(Environment.CurrentDirectory, "savedata", "SONICADVENTURE_DX_CHAOGARDEN.snc"));
            }

            
            // Saves already in the local folder load first, so they keep the lowest numbers. A
            // source save converted on an earlier run then matches its own output and is skipped.
            for(int i = 1; i < 100; i++)
            {
                string tempName = Path.Combine(currentPath, "savedata", "SonicDX" + i.ToString("D2") + ".snc");
                                    
                if (File.Exists(tempName))
                {
                    Console.WriteLine(" Adding save: " + tempName);
                    AddSave(File.ReadAllBytes(tempName));
                }
            }

            Console.WriteLine("Converting regular saves...");
            for (int i = 1; i < 100; i++)
            {
                string tempName = Path.Combine(saveFolder, "SonicAdventure" + i.ToString("D2") + ".snc");

                if (File.Exists(tempName))
                {
                    // Array.Copy throws if the source file is shorter than 1392 bytes, and longer
                    // files lose everything past that length.
                    byte[] temp = new byte[1392];

                //get file
                Array.Copy(File.ReadAllBytes(tempName), temp, temp.Length);


                //get checksum
                    BitConverter.GetBytes(CalcSaveChecksum(temp)).CopyTo(temp, 0);
                   
                    // By this point the checksum sits in bytes 0 and 1, in the byte order
                    // BitConverter gives. A save converted the same way before is therefore
                    // identical and gets skipped.
                    Console.WriteLine(" Checking/adding save: " + tempName);

                    AddSave(temp);
                }
            }

            Console.WriteLine("Writing out saves...");
            
            // Numbers run from 01 with no gaps whatever the source numbers were, so a save can
            // change number. Same-named files are overwritten, and past 99 entries the names get
            // three digits.
            int saveLocation = 0;

            foreach (var file in saves)
            {
                //save to disk.
                File.WriteAllBytes(Path.Combine(currentPath, "savedata", "SonicDX" + (saveLocation + 1).ToString("D2") + ".snc"), saves[saveLocation]);
                

                Console.WriteLine(" Converted save file:\n" + Path.Combine(currentPath, "savedata", "SonicDX" + (saveLocation + 1).ToString("D2") + ".snc"));
                
                saveLocation++;
            }            
        }        

        static void Main(string[] args)
        {
            ConvertSave();

            // Pauses half a second after conversion before the process exits.
            System.Threading.Thread.Sleep(500);
        }
    }
}
