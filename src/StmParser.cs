/*
 * Reads a script file, either as text or as a precompiled binary image, into labelled statement
 * blocks, checks its global declarations, optimizes the blocks, and then runs them or writes them
 * out. The constructor fixes the start label and base directory, then calls ReadFile,
 * AllCheckSngDef and Optimize in that order. ReadFile hands a file that begins with the
 * precompiled marker to Load, and Load itself ends with Optimize. Blocks are keyed by full file
 * name plus '#label', and every member shares Blocks, the three declaration tables and
 * LoadedFiles. Library mode allows Save but not Execute, execution mode allows the opposite, and
 * Save writes exactly the field order Load reads back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Globalization;

using PABCSystem;

namespace StmParser
{
    public sealed class Script
    {
        /// <summary>
        /// Directory of the start file. Saved declaration and block paths are stored relative to it
        /// and rebuilt against it; BaseDirectory exposes it.
        /// </summary>
        internal string main_path; 
        
        /// <summary>
        /// Full path of the start file, optionally followed by '#label'; the parameterless Execute
        /// starts from here.
        /// </summary>
        public string read_start_lbl_name;
        /// <summary>
        /// When true, Execute accepts only entry blocks marked StartPos, and Optimize may walk
        /// reachability from those blocks alone. Load sets it from compiled data.
        /// </summary>
        public bool start_pos_def;

        /// <summary>
        /// Its lib_mode flag decides whether Save or Execute is allowed and whether constant values
        /// survive Optimize.
        /// </summary>
        public MiscData.ExecParams settings;

        // Поля задаваемые вручную!
        public SuppressedIOData SupprIO;
        public OutputHandler Output;
        public SuspendedCallSet susp_called;
        public StopCallback stoped;
        // Техническое поле
        public HashSet<string> LoadedFiles;

        // Генерируемые данные
        public Dictionary<string, StmBlock> Blocks;
        /// <summary>
        /// Init-only constants by name. Values are double, string or null; outside library mode
        /// Optimize nulls them after inlining but keeps the keys.
        /// </summary>
        public Dictionary<string, object> SngDefConsts;
        /// <summary>
        /// Numeric globals mapped to (read-only flag, declaring file name). Like the other two
        /// tables, lookups ignore case.
        /// </summary>
        public Dictionary<string, Tuple<bool, string>> SngDefNums;
        /// <summary>
        /// String globals, same shape as SngDefNums. AddSngDef lets a name live in only one of the
        /// three tables.
        /// </summary>
        public Dictionary<string, Tuple<bool, string>> SngDefStrs;
        /// <summary>
        /// A freshly constructed NumberFormatInfo carries culture-independent settings, so number
        /// text does not depend on the machine's locale.
        /// </summary>
        internal static NumberFormatInfo NumberFormat = new NumberFormatInfo();

        /// <summary>
        /// Builds an empty script with default state and reads no file, leaving the paths empty
        /// until they are assigned, for example through BaseDirectory.
        /// </summary>
        protected internal Script()
        {
            InitializeState();
        }
        
        /// <param name="fname">Имя загружаемого файла</param>
        /// <param name="ep">Параметры выполнения</param>
        public Script(string fname, MiscData.ExecParams ep)
        {
            InitializeState();

            settings = ep;
            // The suppressed-IO holder exists only when the execution parameters ask for it;
            // otherwise SupprIO stays null.
            if (ep.SupprIO) SupprIO = new SuppressedIOData();

            // The primary screen's working-area size becomes the init-only constants WW and WH
            // before any file is read, so a script that declares either name fails in AddSngDef.
            var s_size = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Size;
            AddSngDef("WW", true, (double)s_size.Width, VarAccessT.init_only, null);
            AddSngDef("WH", true, (double)s_size.Height, VarAccessT.init_only, null);

            read_start_lbl_name = Path.GetFullPath(fname);
            
            if (read_start_lbl_name.Contains("#")) main_path = read_start_lbl_name.Remove(read_start_lbl_name.IndexOf('#'));
            else main_path = read_start_lbl_name;

            main_path = main_path.Remove(main_path.LastIndexOf(Path.DirectorySeparatorChar));

            // Order matters: Optimize inlines whatever SngDefConsts holds when it runs and,
            // outside library mode, then clears those values.
            ReadFile(null, read_start_lbl_name);
            AllCheckSngDef();
            Optimize();
        }

        /// <summary>
        /// Parses one file into Blocks and returns true, or returns false without work if that file
        /// was already loaded. A missing file throws RefFileNotFound carrying the given context.
        /// </summary>
        internal bool ReadFile(object context, string lbl)
        {
            bool res = false;
            // Only the file part of a label reference counts, so 'a.stm#x' and 'a.stm#y' load
            // 'a.stm' once through the LoadedFiles set.
            lbl = lbl.Split('#')[0];
            if (!LoadedFiles.Add(lbl)) return res;
            res = true;

            FileInfo fi = new FileInfo(lbl);
            if (!fi.Exists) throw new RefFileNotFound(context, fi.FullName);

            string fnm = fi.FullName;

            var fs = fi.OpenRead();
            var tr = new StreamReader(fs);

            // The marker is ASCII, so its nine characters also occupy nine bytes at the start of
            // the stream.
            string fprecmp = "!PreComp=";
            char[] buf = new char[fprecmp.Length];
            tr.ReadBlock(buf, 0, buf.Length);
            if (new string(buf) == fprecmp)
            {
                /* already compiled */
                fs.Position = buf.Length;
                var br = new BinaryReader(fs);
                Load(fnm, br);
                /* end already compiled */
            }
            else
            {
                // Text files are read again from the start with a fresh reader, because the marker
                // check already consumed characters.
                fs.Position = 0;
                tr = new StreamReader(fs);
                string file_text = tr.ReadToEnd();
                string[] ss = file_text.Replace("\r", "").Split('\n');
                tr.Close();

                // Each file opens with a root block labelled '#', keyed as file name plus '#', so
                // an entry point with no label reaches the file's first statements.
                StmBlock curr_bl = new StmBlock(this) { lbl = "#", fname = fnm };

                // Set after a context-jump statement: until the next label, further statements are
                // ignored, and that label's block is not chained as next of the previous one.
                bool free = false;

                foreach (var rs in ss)
                {
                    if (rs == "") continue;
                    // Only the first space-separated token is needed to tell a label line from a
                    // statement line.
                    var s = rs.SmartSplit(" ", 2);
                    var c = s[0];

                    if (c.StartsWith("#"))
                    {
                        // Blocks are registered when they are closed, not when they are opened.
                        // Call-continuation blocks have an empty label and are never registered,
                        // so they are reachable only through next.
                        if (curr_bl.lbl != "") Blocks.Add(curr_bl.fname + curr_bl.lbl, curr_bl);
                        // After a context jump, control cannot fall through, so the new labelled
                        // block is left unlinked; otherwise it becomes next of the block it
                        // follows.
                        if (free)
                        {
                            curr_bl.Seal();
                            curr_bl = new StmBlock(this);
                            free = false;
                        }
                        else
                        {
                            curr_bl.Seal();
                            curr_bl.next = new StmBlock(this);
                            curr_bl = curr_bl.next;
                        }

                        curr_bl.lbl = c;
                        curr_bl.fname = fnm;
                        // Example key: file 'C:\s\a.stm' with label '#loop' gives
                        // 'C:\s\a.stm#loop'. Repeating a label in one file throws
                        // DuplicateLabelNameException.
                        if (Blocks.ContainsKey(curr_bl.fname + curr_bl.lbl))
                            throw new DuplicateLabelNameException(context, c);
                    }
                    else if (c != "" && !free)
                    {
                        // Full tokenization happens only here, for statement lines; statements for
                        // which FromString returns null are dropped.
                        var cs = rs.SmartSplit(" ", -1);
                        StmBase curr_stm = StmBase.FromString(curr_bl, c, cs);
                        if (curr_stm == null) continue;
                        curr_bl.stms.Add(curr_stm);

                        // A call ends the current block. The statements after it go into an
                        // unnamed block chained as next, which serves as the place to continue
                        // after the call.
                        if (curr_stm is ICallOper)
                        {
                            if (curr_bl.lbl != "") Blocks.Add(curr_bl.fname + curr_bl.lbl, curr_bl);

                            curr_bl.Seal();
                            curr_bl.next = new StmBlock(this);
                            curr_bl = curr_bl.next;
                            curr_bl.lbl = "";
                            curr_bl.fname = fnm;
                        }
                        else if (curr_stm is IContextJumpOper)
                        {
                            free = true;
                        }
                    }
                }

                // The last block is closed and registered like any other, so a file without labels
                // still yields its '#' root block.
                curr_bl.Seal();
                if (curr_bl.lbl != "") Blocks.Add(curr_bl.fname + curr_bl.lbl, curr_bl);
            }

            return res;
        }

        /// <summary>
        /// Each leading '..' plus separator moves p1 up one directory before combining. Example:
        /// 'C:\a\b' with '..\c\f.stm' gives 'C:\a' and 'c\f.stm', then 'C:\a\c\f.stm'.
        /// </summary>
        internal static string CombinePaths(string p1, string p2)
        {
            string res = "";
            while (p2.StartsWith(".." + Path.DirectorySeparatorChar))
            {
                p1 = Path.GetDirectoryName(p1);
                p2 = p2.Remove(0, 3);
            }

            res = Path.Combine(p1, p2);
            return res;
        }

        /// <summary>
        /// Counts the leading path components that match, emits one '..' for each remaining p1
        /// component, then appends p2's rest. Example: 'C:\a\b' to 'C:\a\c\f.stm' shares two
        /// components and yields '..\c\f.stm', which CombinePaths turns back into the full path.
        /// </summary>
        internal static string GetRelativePath(string p1, string p2)
        {
            string res = "";
            StringBuilder sb_res = new StringBuilder();

            var ss1 = p1.Split(Path.DirectorySeparatorChar);
            var ss2 = p2.Split(Path.DirectorySeparatorChar);
            var len = ss1.ZipTuple(ss2).TakeWhile(a => a.Item1 == a.Item2).Count();
            for (int i = 1; i <= ss1.Length - len; i++)
            {
                sb_res.Append("..").Append(Path.DirectorySeparatorChar);
            }
            foreach (var s in ss2.Skip(len))
            {
                sb_res.Append(s).Append(Path.DirectorySeparatorChar);
            }

            // Drops the separator appended after the last component.
            sb_res.Length--;
            res = sb_res.ToString();

            return res;
        }

        /// <summary>
        /// Registers a declaration. An init-only name must be new in all three tables. Otherwise
        /// the name may not shadow a constant or switch between numeric and string, but it may be
        /// re-registered with the same type, overwriting its flag and file.
        /// </summary>
        public void AddSngDef(string vname, bool IsNum, object val, VarAccessT Access, string fname)
        {
            var InAll = SngDefConsts.ContainsKey(vname) || SngDefNums.ContainsKey(vname) || SngDefStrs.ContainsKey(vname);
            if (Access == VarAccessT.init_only)
            {
                if (InAll) throw new CannotOverrideConstException(null);
                
                SngDefConsts[vname] = val;
            }
            else
            {
                if (SngDefConsts.ContainsKey(vname)) throw new CannotOverrideConstException(null);
                if ((IsNum ? SngDefStrs : SngDefNums).ContainsKey(vname)) throw new ConflictingVarTypesException(null);

                (IsNum ? SngDefNums : SngDefStrs)[vname] = Tuple.Create(Access == VarAccessT.read_only, fname);
            }
        }

        /// <summary>
        /// Runs CheckSngDef on every non-null statement reachable through each block's next chain.
        /// ReadFile callers rerun it after new files are loaded.
        /// </summary>
        public void AllCheckSngDef()
        {
            foreach (var bl in Blocks.Values)
                foreach (var stm in bl.EnumrNextStms().Where(a => a != null))
                    stm.CheckSngDef();
        }

        /// <summary>
        /// Constants can never be assigned. Read-only globals can be assigned only from their
        /// declaring file, and unknown names pass silently.
        /// </summary>
        public void CheckCanOverride(string vname, string fname)
        {
            if (SngDefConsts.ContainsKey(vname)) throw new CannotOverrideConstException(null);

            Tuple<bool, string> t;
            if (SngDefNums.ContainsKey(vname)) t = SngDefNums[vname];
            else if (SngDefStrs.ContainsKey(vname)) t = SngDefStrs[vname];
            else return;

            if (t.Item1 && t.Item2 != fname) throw new CannotOverrideReadonlyException(null);
        }

        /// <summary>
        /// Replaces each constant in the expression with a literal of its value's type. Any type
        /// other than double, string or null throws WrongConstTypeException.
        /// </summary>
        public void ReplaceAllConstsFor(ExprParser.OptExprWrapper oe)
        {
            foreach (var kvp in SngDefConsts)
            {
                ExprParser.OptExprBase t = null;

                if (kvp.Value is double) t = new ExprParser.OptNLiteralExpr((double)kvp.Value);
                else if (kvp.Value is string) t = new ExprParser.OptSLiteralExpr((string)kvp.Value);
                else if (kvp.Value == null) t = new ExprParser.OptNullLiteralExpr();
                else throw new WrongConstTypeException(null);

                oe.ReplaceVar(kvp.Key, t, new string[0], new string[0], new string[0]);
            }
        }

        /// <summary>
        /// Repeats reachability pruning and assignment inlining until a pass changes nothing, then
        /// seals every block. Inlining an assignment means substituting its expression where the
        /// variable is read later, removing it when it is dead, or moving it next to its first use.
        /// </summary>
        public void Optimize()
        { // Inline vars optimizing
            // b records a change in the current pass, and c holds the previous pass's b.
            // forcesngcomp makes both passes conservative.
            bool b = true, c = true, forcesngcomp = false;
            List<StmBlockRef> oldfrefs = new List<StmBlockRef>();
            foreach (var a in Blocks.Values)
                foreach (var s in a.EnumrNextStms().Where(d => d != null))
                    foreach (var e in s.GetAllExprs())
                    {
                        // Constants are substituted once before the loop, so later passes see only
                        // literals.
                        ReplaceAllConstsFor(e);
                    }

            // Library mode keeps the values because Save writes them into the compiled image.
            if (!settings.lib_mode) foreach (var sngk in SngDefConsts.Keys.ToArray()) SngDefConsts[sngk] = null;

            // Exits only after a pass that leaves b false and follows another such pass, so one
            // confirming pass always runs after the last change.
            while (b || forcesngcomp || c)
            {
                c = b;
                HashSet<StmBlock> checking_ = new HashSet<StmBlock>();
                // Walking only from StartPos blocks requires start_pos_def. It is also chosen when
                // every reference out of start blocks is static and the jump targets are known;
                // otherwise every block is checked and none is expanded.
                var t = start_pos_def && (c || forcesngcomp || Blocks.Values.Where(a => a.StartPos).SelectMany(a => a.GetAllFRefs()).All(a => a is StaticStmBlockRef));
                HashSet<StmBlock> checking = new HashSet<StmBlock>(!t ? Blocks.Values : Blocks.Values.Where(a => a.StartPos));
                var frefs = Blocks.Values.SelectMany(a => a.GetAllFRefs()).Where(a => a is DynamicStmBlockRef).ToList();
                // A change in the set of dynamic references also counts as progress and forces
                // another pass.
                b = frefs.Count != 0 && !oldfrefs.SequenceEqual(frefs);
                oldfrefs = frefs;
                var unref_blocks = new List<StmBlock>();
                // Without dynamic references, unref_blocks collects checked blocks that no checked
                // block targets by a static reference or as next. The cast below relies on no
                // DynamicStmBlockRef existing.
                if (oldfrefs.Count == 0)
                {
                    unref_blocks.AddRange(checking);
                    foreach (var bl in checking)
                    {
                        foreach (var fref in bl.GetAllFRefs())
                            unref_blocks.Remove(((StaticStmBlockRef)fref).bl);
                        unref_blocks.Remove(bl.next);
                    }
                }
                StmBlock curr;
                while (checking.Count > 0)
                {
                    curr = checking.First();
                    checking.Remove(curr);
                    if (curr == null) continue;
                    // checking_ records visited blocks, so cycles of next and jump references are
                    // processed once per pass.
                    if (!checking_.Add(curr)) continue;
                    var st = new List<StmBase>();
                    // GetBlockChain gathers into st the statements this block will run and reports
                    // how its chain ends. That result decides whether next is kept, made a
                    // self-loop or dropped.
                    switch (curr.GetBlockChain(new List<StmBlock>(), st, new List<int>(), unref_blocks.Contains(curr)))
                    {
                        case BlockGetResult.NeededBlock:
                            break;
                        case BlockGetResult.EndlessNeeded:
                            curr.next = curr; break;
                        case BlockGetResult.Endless:
                        case BlockGetResult.EmptyNext:
                        case BlockGetResult.AlreadyPassed:
                            curr.next = null; break;
                    }
                    // The gathered statements replace the block's own statements.
                    curr.stms = st;

                    if (t)
                    {
                        var _tt = curr.GetAllFRefs()
                            .Select(a => a as StaticStmBlockRef)
                            .Where(a => !(a == null))
                            .Select(a => a.bl);
                        foreach (var tt in _tt)
                            checking.Add(tt);
                        // A null next may be queued; it is skipped when popped.
                        checking.Add(curr.next);
                    }
                }
                // Blocks never visited are deleted only when no visited block has a dynamic
                // reference, since a label computed at run time could still name them.
                if (!checking_.Any(a => a.GetAllFRefs().Any(d => d is DynamicStmBlockRef)))
                {
                    foreach (var k in Blocks.ToList())
                        if (!checking_.Contains(k.Value))
                            Blocks.Remove(k.Key);
                }

                foreach (var bl in Blocks.Values)
                {
                    var bl_varassgns = bl.stms.Select(a => a as ExprStm).Where(a => !(a == null)).ToList();
                    // Sinking into next is allowed only when next is a real, non-self-looping
                    // successor, the block does not end in a call, no dynamic references exist,
                    // and no static reference enters next, so control reaches next only from this
                    // block.
                    var next_free = bl.next != null && bl.next.next != bl.next && !(bl.stms.LastOrDefault() is ICallOper) && oldfrefs.Count == 0 &&
                        !Blocks.Values.SelectMany(a => a.GetAllFRefs()).Any(a => ((StaticStmBlockRef)a).bl == bl.next);
                    foreach (var stm in bl_varassgns)
                    {
                        var vname = stm.vname;
                        var nvrs = stm.e.n_vars_names;
                        var svrs = stm.e.s_vars_names;
                        var ovrs = stm.e.o_vars_names;

                        var unoptimized_uses = new List<Tuple<StmBase, ExprParser.OptExprWrapper>>();
                        bool unoptimized = false;
                        int start_pos = -1;
                        // Scans later statements in the same block. Uses are collected while the
                        // expression's inputs are unchanged; the first use after an input is
                        // rewritten is stored in start_pos and ends the scan.
                        foreach (var stm2 in bl.stms.SkipWhile(a => a != stm).Skip(1))
                        {
                            var cstm = unoptimized;
                            var var_usages = stm2.FindVarUsages(vname).Where(a => !(a == null))
                                .Select(a => Tuple.Create<StmBase, ExprParser.OptExprWrapper>(stm2, a));
                            if (!unoptimized) unoptimized_uses.AddRange(var_usages);
                            else if (var_usages.Any()) { start_pos = bl.stms.IndexOf(stm2); break; }
                            // Reassigning the variable ends its lifetime, so later statements
                            // cannot see this value.
                            if (stm2.DoesRewriteVar(vname)) break;
                            // A statement's own uses are collected before its rewrites are
                            // counted, so a statement that both reads the variable and overwrites
                            // one of its inputs still gets the inlined expression.
                            cstm = cstm || forcesngcomp ||
                                nvrs.Any(a => stm2.DoesRewriteVar(a)) ||
                                svrs.Any(a => stm2.DoesRewriteVar(a)) ||
                                ovrs.Any(a => stm2.DoesRewriteVar(a));

                            unoptimized = cstm;
                        }

                        // exit_found marks the value as possibly read after the block: the block
                        // ends in a call, it has no next and is not in unref_blocks, or the next
                        // chain reads it before overwriting it.
                        bool exit_found = bl.stms.LastOrDefault() is ICallOper;
                        if (bl.next == null)exit_found = !unref_blocks.Contains(bl);
                        else if (!exit_found)
                        {
                            var bl_ns = new HashSet<StmBase>(bl.stms);
                            foreach (var s in bl.next.EnumrNextStms())
                            {
                                // Stops on the first statement seen twice, so a looping chain ends
                                // the walk.
                                if (!bl_ns.Add(s)) break;
                                // A null entry in the chain is treated like a read, keeping the
                                // assignment.
                                if (s == null || s.FindVarUsages(vname).Any(a => !(a == null))
                                    ) { exit_found = true; break; }
                                if (s.DoesRewriteVar(vname)) break;
                            }
                        }

                        // The existing comments name ReplaceVar; in code terms the first branch
                        // deletes a dead assignment, and the second moves an escaping one to the
                        // start of next.
                        if (unoptimized_uses.Count == 0)
                        { // Если последовательность блока B не содержит использований .vname
                            if (!exit_found) // Если все такие последовательности заканчиваются ReplaceVar-ом
                            {
                                if (start_pos == -1)
                                {
                                    bl.stms.Remove(stm); b = true;
                                }
                            }
                            else if (next_free)
                            {
                                bl.stms.Remove(stm); bl.next.stms.Insert(0, stm);
                                b = true;
                            }
                        }
                        else if (stm.e.GetMain() is ExprParser.IOptSimpleExpr)
                        {
                            // Simple expressions are cheap to repeat, so they are copied into
                            // every collected use.
                            if (unoptimized_uses.Any()) b = true;
                            foreach (var use in unoptimized_uses)
                                use.Item2.ReplaceVar(stm.vname, stm.e);
                            // A later use that could not be inlined still needs the variable, so
                            // the assignment stays.
                            if (start_pos != -1)
                                continue;
                            else if (exit_found)
                            {
                                if (next_free)
                                {
                                    bl.stms.Remove(stm); bl.next.stms.Insert(0, stm);
                                    b = true;
                                }
                            }
                            else if (unref_blocks.Contains(bl))
                            {
                                // With every use inlined, no escape and no incoming references,
                                // the assignment is dead.
                                bl.stms.Remove(stm); b = true;
                            }
                        }
                        else if (unoptimized_uses.Count == 1 && start_pos == -1 && unref_blocks.Contains(bl) && !exit_found)
                        {
                            // A complex expression is inlined only when it has exactly one use, so
                            // it is still evaluated once.
                            bl.stms.Remove(stm);
                            unoptimized_uses[0].Item2.ReplaceVar(stm.vname, stm.e);
                            b = true;
                        }
                        else
                        {
                            var use = unoptimized_uses[0];
                            var l = use.Item1.bl.stms;
                            // Otherwise the assignment is moved directly before its first use.
                            // Inserting at j first keeps index i valid because i < j. Example:
                            // i=2, j=5 leaves the assignment at 4 and the use at 5.
                            var j = l.IndexOf(use.Item1);
                            var i = l.IndexOf(stm);
                            if (i != j - 1)
                            {
                                l.Insert(j, stm);
                                l.RemoveAt(i);
                            }
                        }
                    }
                }
            }

            // With only static references, no further file can be reached at run time, so
            // LoadedFiles is released. Save uses its null value to skip loading further files.
            if (Blocks.Values.SelectMany(a => a.GetAllFRefs()).All(a => a is StaticStmBlockRef))
                LoadedFiles = null;

            foreach (var sl in Blocks.Values)
                sl.Seal();
        }

        public void Execute()
        {
            Execute(read_start_lbl_name);
        }

        public void Execute(string entry_point)
        {
            // Compiled libraries cannot run; execution needs execution mode.
            if (settings.lib_mode) throw new CannotExecInLibModeException(null);

            // A bare file path gets '#' appended so it addresses that file's root block.
            if (!entry_point.Contains("#")) entry_point += "#";
            if (!Blocks.ContainsKey(entry_point)) throw new EntryPointNotFoundException(null);

            var ec = new ExecutingContext(this, Blocks[entry_point], 10000);
            // The StartPos rule is checked against the entry block held by the new context.
            if (start_pos_def && !ec.curr.StartPos) throw new CanOnlyStartFromStartPosException(null);

            while (ec.ExecuteNext()) ;

            // The stop callback runs only after ExecuteNext reports no further step, and only if
            // one is set.
            if (stoped != null) stoped();
        }

        #region Compilation handling

        /// <summary>
        /// Writes the marker, then a binary image that Load reads field for field in the same
        /// order. It closes the given stream when finished.
        /// </summary>
        public void Save(Stream str)
        {
            if (!settings.lib_mode) throw new CannotSerializeInExecModeException(null);

            // Подтягиваем все ссылки на new
            if (LoadedFiles != null)
            {
                bool tb;
                // Label expressions that reduce to a plain string value name files that must be in
                // the image. Each newly read file can add more such references, so passes repeat
                // until none loads anything new.
                do
                {
                    tb = true;
                    var dyn_lbls = Blocks.Values.SelectMany(a => a.GetAllFRefs()).Select(a => a as DynamicStmBlockRef).Where(a => !(a == null)).Select(a => a.s).ToList();
                    foreach (var dyn_lbl in dyn_lbls)
                    {
                        var ssd = dyn_lbl.Optimize(new HashSet<string>(), new HashSet<string>());
                        if (ssd is SInputSValue)
                        {
                            // ReadFile ignores the label part and returns false for files already
                            // loaded, which ends the loop.
                            if (ReadFile(null, ssd.res)) 
                            {
                                tb = false;
                                AllCheckSngDef();
                            }
                        }
                    }
                } while (!tb);
            }

            // The marker is flushed through the text writer before the BinaryWriter writes to the
            // same stream, so it comes first.
            StreamWriter sw = new StreamWriter(str);
            sw.Write("!PreComp=");
            sw.Flush();

            BinaryWriter bw = new BinaryWriter(str);

            // Only the start file's name without any label is stored. Load compares it with saved
            // block paths to follow a renamed compiled file.
            string sstt = read_start_lbl_name.Substring(read_start_lbl_name.LastIndexOf(Path.DirectorySeparatorChar) + 1);
            bw.Write(sstt.Contains("#") ? sstt.Remove(sstt.IndexOf('#')) : sstt);
            bw.Write(start_pos_def);

            bw.Write(SngDefConsts.Count);
            foreach (var kvp in SngDefConsts)
            {
                bw.Write(kvp.Key);
                // Type tags: 2 string, 3 double, 1 for anything else, written without a payload.
                // Load reads the same tags.
                if (kvp.Value is string s) { bw.Write((byte)2); bw.Write(s); continue; }
                if (kvp.Value is double d) { bw.Write((byte)3); bw.Write(d); continue; }
                bw.Write((byte)1);
            }

            bw.Write(SngDefStrs.Count);
            foreach (var kvp in SngDefStrs)
            {
                bw.Write(kvp.Key);
                bw.Write(kvp.Value.Item1);
                // Declaring files are saved relative to the start directory so the image can be
                // moved along with its files.
                bw.Write(GetRelativePath(main_path, kvp.Value.Item2));
            }

            bw.Write(SngDefNums.Count);
            foreach (var kvp in SngDefNums)
            {
                bw.Write(kvp.Key);
                bw.Write(kvp.Value.Item1);
                bw.Write(GetRelativePath(main_path, kvp.Value.Item2));
            }

            // Keys split at the first '#' into file and label, and blocks are grouped per file.
            // Labels are saved without '#', and Load puts it back.
            var sbs_fake = Blocks.Select(a => Tuple.Create(a.Key.Split(new char[] { '#' }, 2), a.Value));
            var sbs_fake_total = sbs_fake.GroupBy(a => a.Item1[0]).Select(a => Tuple.Create(a.Key, a.Select(d => Tuple.Create(d.Item1[1], d.Item2))));
            var t = sbs_fake_total.ToList();
            bw.Write(t.Count);

            foreach (var n in t)
            {
                bw.Write(GetRelativePath(main_path, n.Item1));
                var vs = n.Item2.ToList();
                bw.Write(vs.Count);
                foreach (var k in vs)
                {
                    bw.Write(k.Item1);
                    k.Item2.Save(bw);
                }
            }

            str.Close();
        }

        /// <summary>
        /// The parameter shadows the field: it holds the compiled file's full name, and below it
        /// becomes that file's directory, while the field main_path is left unchanged.
        /// </summary>
        public void Load(string main_path, BinaryReader br)
        {
            string old_main_path = br.ReadString();
            string new_main_path = main_path.Split(new char[] { Path.DirectorySeparatorChar }).Last();

            main_path = Path.GetDirectoryName(main_path);

            start_pos_def = br.ReadBoolean();

            int k = br.ReadInt32();
            for (int i = 1; i <= k; i++)
            {
                string s1 = br.ReadString();
                byte type = br.ReadByte();
                switch (type)
                {
                    // A tag outside 1 to 3 adds no constant and reads no value.
                    case 1: SngDefConsts[s1] = null; break; // null
                    case 2: SngDefConsts[s1] = br.ReadString(); break; // string
                    case 3: SngDefConsts[s1] = br.ReadDouble(); break; // double
                }
            }

            k = br.ReadInt32();
            for (int i = 1; i <= k; i++)
            {
                string s1 = br.ReadString();
                bool b1 = br.ReadBoolean();
                // Relative declaring-file paths are rebuilt against the compiled file's directory.
                string s2 = CombinePaths(main_path, br.ReadString());
                SngDefStrs.Add(s1, Tuple.Create(b1, s2));
            }

            k = br.ReadInt32();
            for (int i = 1; i <= k; i++)
            {
                string s1 = br.ReadString();
                bool b1 = br.ReadBoolean();
                string s2 = CombinePaths(main_path, br.ReadString());
                SngDefNums.Add(s1, Tuple.Create(b1, s2));
            }

            k = br.ReadInt32();
            for (int i = 1; i <= k; i++)
            {
                string s1 = br.ReadString();
                // Blocks saved under the old start file name are filed under the current file
                // name. Example: saved as 'a.stm' and now opened as 'b.stm', they are keyed under
                // '<dir>\b.stm'.
                if (s1 == old_main_path) s1 = new_main_path;
                s1 = CombinePaths(main_path, s1);
                // All block objects of a file exist before any is read, and each Load gets the
                // whole array.
                var bbs = new StmBlock[br.ReadInt32()];
                for (int j = 0; j < bbs.Length; j++)
                    bbs[j] = new StmBlock(this);
                for (int j = 0; j < bbs.Length; j++)
                {
                    bbs[j].fname = s1;
                    bbs[j].lbl = "#" + br.ReadString();
                    bbs[j].Load(br, bbs);
                }
                for (int j = 0; j < bbs.Length; j++)
                {
                    var t = s1 + bbs[j].lbl;
                    // A label already present, for example from another loaded file with the same
                    // path, throws DuplicateLabelNameException instead of overwriting.
                    if (!Blocks.ContainsKey(t))
                        Blocks.Add(t, bbs[j]);
                    else throw new DuplicateLabelNameException(null, t);
                }
            }

            // Load optimizes on its own, so a compiled image is optimized again after loading.
            Optimize();
        }


        #endregion

        /// <summary>
        /// Lists blocks grouped by file, each file headed by its relative path, with every label
        /// followed by the block's text.
        /// </summary>
        public override string ToString()
        {
            var s = "";
            var sb = new StringBuilder();

            var files = Blocks.Values.GroupBy(a => a.fname);
            foreach (var p in files)
            {
                sb.Append(string.Format(" (file {0})", GetRelativePath(main_path, p.Key)));
                sb.Append("\n");
                foreach (var k in p) { sb.Append(k.lbl); sb.Append("\n"); sb.Append(k.ToString()); sb.Append("\n"); }
            }
            s = sb.ToString();
            return s;
        }

        /// <summary>
        /// Resets the loaded data; only empty or null paths are replaced by "". Declaration tables
        /// compare names ignoring case, while block keys and loaded file names stay case-sensitive.
        /// </summary>
        public void InitializeState()
        {
            if (string.IsNullOrEmpty(read_start_lbl_name)) read_start_lbl_name = "";
            if (string.IsNullOrEmpty(main_path)) main_path = "";
            start_pos_def = false;

            settings.Init();

            LoadedFiles = new HashSet<string>();

            Blocks = new Dictionary<string, StmBlock>();
            SngDefConsts = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            SngDefNums = new Dictionary<string, Tuple<bool, string>>(StringComparer.OrdinalIgnoreCase);
            SngDefStrs = new Dictionary<string, Tuple<bool, string>>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gives direct access to the directory used to resolve relative paths in Save, Load and
        /// ToString.
        /// </summary>
        protected internal string BaseDirectory
        {
            get { return main_path; }
            set { main_path = value; }
        }
    }
}
