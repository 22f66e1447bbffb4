/*
 * Puts the machine into override mode in two steps. First the supplied code is hashed and compared
 * with the two hashes in the computer settings read from the registry, and on a match it is
 * written to the override file. Then a test write into the product folder is retried until tamper
 * protection reports off. If that never happens, the override file is deleted again. Start runs
 * the steps in this order and returns false if either fails.
 */
using System;
using System.IO;
using System.Threading;
using OverrideTool.Common;
using StubInstaller;

namespace OverrideTool
{
    internal static class Override
    {
        public static bool Start(string overrideCode)
        {
            // Short-circuits, so IsWorking is only tried once the code has been accepted and
            // written.
            if (!Set(overrideCode)) return false;
            return IsWorking();
        }

        private static bool Set(string overrideCode)
        {
            if (string.IsNullOrWhiteSpace(overrideCode))
            {
                Log.Warning("Override code not provided.");
                return false;
            }
            try
            {
                // Uppercased because GenerateSHA256 returns lowercase hex and the == comparison
                // below is case-sensitive.
                var sha256 = Crypto.GenerateSHA256(overrideCode).ToUpper();
                // ComputerSetting reads and deserializes the registry on each access, so this may
                // read it twice. A null result makes both comparisons fail, so the code is
                // rejected.
                if (sha256 == RegistrySettings.ComputerSetting?.ORC || sha256 == RegistrySettings.ComputerSetting?.SORC)
                {
                    if (!Directory.Exists(Settings.OVERRIDE_CODE_DIR))
                    {
                        // The folder must exist before WriteAllText, which throws when the
                        // directory is missing.
                        Directory.CreateDirectory(Settings.OVERRIDE_CODE_DIR);
                    }
                    File.WriteAllText(Settings.OVERRIDE_CODE_FILE, overrideCode);
                    return true;
                }

                Log.Warning("Invalid Override Code");
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return false;
        }

        private static bool IsWorking()
        {
            var isWorking = false;
            var testFile = Path.Combine(Settings.TLPath, Settings.OVERRIDE_TEST_FILE);
            // Up to five attempts, and the finally block pauses five seconds after each one, even
            // after a successful break, so this takes between 5 and 25 seconds.
            for (var i = 0; i < 5; i++)
            {
                try
                {
                    if (!Functions.TamperProtectionEnabled())
                    {
                        // Writing and deleting a file in the product folder confirms the override
                        // is in effect. Any exception, such as access denied, is swallowed and the
                        // loop tries again.
                        File.WriteAllText(testFile, "test");
                        isWorking = true;
                        File.Delete(testFile);
                        break; // We are done
                    }
                }
                catch
                {
                    // Ignored
                }
                finally
                {
                    Thread.Sleep(TimeSpan.FromSeconds(5));
                }
            }
            
            if (isWorking)
            {
                Log.Info("Machine is in Override Mode.");
            }
            else
            {
                // Deleting the code file on failure means a later run does not start with a
                // leftover override code.
                if (File.Exists(Settings.OVERRIDE_CODE_FILE)) File.Delete(Settings.OVERRIDE_CODE_FILE);
                Log.Warning("Machine could not been placed in Override Mode. Please retry later.");
            }

            return isWorking;
        }
    }
}
