/*
 * Parses one module entry from settings, "ID,Name[,DependencyID...]", into fields; e.g.
 * "22,Document Merge,24" gives ID 22 and Dependancies [24]. Fewer than two fields throws
 * ApplicationException.
 */
using System;

namespace OBDAVIO.MyridasInstaller.V10
{
    class MyridasModule
    {
        internal int ModuleID;
        internal string ModuleName;
        internal int[] Dependancies;
        internal bool InitiallyOn;
        internal bool FinallyOn;
        internal bool Registered;
        internal bool EverInstalled;

        internal MyridasModule(string ModuleFromConfig)
        {
            string[] lt = ModuleFromConfig.Split(',');
            if (lt.Length < 2) throw new ApplicationException(string.Format("app.config has incorrect module specification: {0}", ModuleFromConfig));

            this.ModuleID = Convert.ToInt16(lt[0]);
            this.ModuleName = lt[1];
            if (lt.Length > 2)
            {
                // With no IDs after the name Dependancies stays null, not empty; the bool flags
                // start false for other code to set.
                this.Dependancies = new int[lt.Length - 2];
                int loopCount = 0;
                for (int i = 2; i < lt.Length; i++)
                {
                    this.Dependancies[loopCount] = Convert.ToInt16(lt[i]);
                    loopCount++;
                }
            }
            else
                this.Dependancies = null;

        }

    }
}
