// Stand-in for LDBTool: PreAddProto queues protos, and the data-add step (fired by the host once
// the game's tables exist) appends them to LDB's sets and then runs PostAddDataAction.
using System;
using System.Collections.Generic;

namespace xiaoye97
{
    public static class LDBTool
    {
        public static Action PostAddDataAction;
        private static readonly List<Proto> Pending = new List<Proto>();

        public static void PreAddProto(Proto proto) { Pending.Add(proto); }

        /// <summary>The loader's data-add step: queued protos join their tables, then the post-add hook runs.</summary>
        public static void FireDataAdd()
        {
            foreach (Proto p in Pending)
            {
                if (p is ItemProto item) LDB.items.Append(item);
                else if (p is RecipeProto recipe) LDB.recipes.Append(recipe);
                else if (p is TechProto tech) LDB.techs.Append(tech);
            }
            Pending.Clear();
            if (PostAddDataAction != null) PostAddDataAction();
        }
    }
}
