/*
 * Adds an upgrade shop page to the ship terminal by intercepting typed commands before the game
 * handles them. Submit parses the typed text and keeps the open terminal, the selected upgrade and
 * a status message in static fields. Render then draws the page into one reused TerminalNode from
 * UpgradeRuntime and UpgradeSettings values. Purchases go to UpgradeNetwork.Request with the level
 * last shown, and host replies come back through Feedback as keys mapped to messages. The Harmony
 * patches at the end close the page when the terminal quits or loads another node, and redraw it
 * when group credits sync.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace CrewUpgrades
{
    internal static class UpgradeTerminal
    {
        /// <summary>
        /// Terminal the page is open on; null means the page is closed, so Submit passes everything
        /// but the open commands through and Render does nothing.
        /// </summary>
        static Terminal terminal;
        /// <summary>
        /// Page node, created on the first Render and kept after Close; NodeChanged compares
        /// against it to tell this page from any other node.
        /// </summary>
        static TerminalNode node;
        /// <summary>
        /// Zero-based UpgradeKind index of the detail page, or -1 for the list page; menu number 3
        /// sets 2, which is Strength.
        /// </summary>
        static int selected = -1;
        /// <summary>
        /// Level shown when the detail page was last drawn; sent with a purchase so the host can
        /// answer stale-level if the level has moved since.
        /// </summary>
        static int displayedLevel;
        /// <summary>
        /// True only while Request runs inside Submit, so a Feedback arriving during that call
        /// redraws even though textAdded may still count the typed command.
        /// </summary>
        static bool submitting;
        /// <summary>
        /// Both name arrays are indexed by UpgradeKind value, so their order must match the enum.
        /// </summary>
        static readonly string[] EnglishNames =
        {
            "Stamina","Action training","Strength",
            "Carry training","Interaction","Equipment","Company relations"
        };

        static readonly string[] ChineseNames =
        {
            "体能强化","行动训练","力量强化",
            "负重强化","操作熟练","设备强化","公司关系"
        };

        /// <summary>
        /// Status line appended under the page; cleared by opening the page, back, selecting an
        /// upgrade and Close.
        /// </summary>
        static string message;
        /// <summary>
        /// Chooses the language of every string passed through T; Chinese unless changed.
        /// </summary>
        internal static bool Chinese = true;
        static string T(string cn,string en) =>
            Chinese ? cn : en;
        internal static void Close()
        {
            terminal=null;
            selected=-1;
            message=null;
        }

        /// <summary>
        /// Called after every LoadNewNode; Render's own load passes node and keeps the page open,
        /// while any other node on the same terminal closes it.
        /// </summary>
        internal static void NodeChanged(Terminal instance,TerminalNode next)
        {
            if(terminal==instance && next!=node) Close();
        }

        /// <summary>
        /// The result is the Harmony prefix result: false swallows the command so vanilla OnSubmit
        /// never runs, true lets the game handle it.
        /// </summary>
        internal static bool Submit(Terminal instance)
        {
            // A terminal not in use or without a screen goes straight to vanilla.
            if(!instance.terminalInUse || instance.screenText==null) return true;
            string whole=instance.screenText.text ?? "";
            // The command is the last textAdded characters of the screen text; clamping keeps
            // Substring in range, so textAdded 3 on a screen ending in buy yields buy, and a
            // negative count yields an empty string.
            string raw=whole.Substring(
                whole.Length-Mathf.Clamp(instance.textAdded,0,whole.Length));
            string command=raw.Trim().ToLowerInvariant();
            // The open commands work from any state and on any terminal, always starting on the
            // list page.
            if(command=="upgrades" || command=="upgrade" || command=="cu")
            {
                terminal=instance;
                selected=-1;
                message=null;
                Render();
                return false;
            }

            // Every other command is handled here only while the page is open on this same
            // terminal.
            if(terminal!=instance) return true;
            if(command=="back" || command=="0")
            {
                selected=-1;message=null;Render();return false;
            }

            if(command=="exit" || command=="quit")
            {
                Close();
                instance.QuitTerminal(true);
                return false;
            }

            int requested;
            // Menu numbers 1 to 7 map to UpgradeKind 0 to 6; other numbers such as 8 fall through,
            // close the page and reach vanilla.
            if(int.TryParse(command,out requested) &&
               requested>=1 && requested<=7)
            {
                selected=requested-1;
                message=null;
                Render();
                return false;
            }

            // Enter on an empty line, buy or confirm purchases only from a detail page; while a
            // request is pending, repeats are swallowed without sending another.
            if((command=="" || command=="buy" || command=="confirm") &&
               selected>=0)
            {
                if(UpgradeNetwork.Pending) return false;
                submitting=true;
                try
                {
                    // Sends the level the page displayed rather than re-reading it, so a change
                    // between viewing and buying is caught by the host.
                    UpgradeNetwork.Request((UpgradeKind)selected,displayedLevel);
                    Render();
                }
                finally{submitting=false;}
                return false;
            }

            // Enter on the list page only redraws it.
            if(command=="")
            {
                Render();return false;
            }
            // Any unrecognised command closes the page and is handed to the game as a normal
            // terminal command.
            Close();
            return true;
        }

        /// <summary>
        /// Maps a host reply key to a localized message; ok also returns to the list page, and any
        /// unrecognised key shows the waiting-for-host text.
        /// </summary>
        internal static void Feedback(string key)
        {
            switch(key)
            {
                case "ok":message=T("购买成功，已应用到全队。","Purchased. Applied to the whole crew.");selected=-1;break;
                case "max-level":message=T("已经满级。","Already at maximum level.");break;
                case "insufficient-credits":message=T("团队资金不足。","Not enough group credits.");break;
                case "stale-level":message=T("等级已变化，请确认新价格后再购买。","Level changed. Check the new price before buying.");break;
                case "terminal-required":message=T("请在飞船终端前操作。","Use the ship terminal to purchase.");break;
                case "disabled":message=T("房主已关闭这项升级。","Disabled by the host.");break;
                case "save-failed":message=T("保存失败，没有扣款。请查看控制台。","Save failed. Credits were not deducted. Check the log.");break;
                case "save-uncertain":message=T("保存结果无法确认，已暂停升级。请查看日志后重新载入。","Save result is uncertain. Upgrades paused. Check the log before reloading.");break;
                case "timeout":message=T("等待房主超时。请先检查等级与余额再重试。","Host response timed out. Check level and credits before retrying.");break;
                case "busy":message=T("操作太快，请稍后重试。","Please wait before the next purchase.");break;
                default:message=T("正在等待房主同步，暂时无法购买。","Waiting for host synchronization.");break;
            }
            // Redraws only when that won't wipe typed input: during the submit call, with no
            // terminal (Render then returns at once), or when nothing has been typed.
            if(submitting || terminal==null || terminal.textAdded==0) Render();
        }

        /// <summary>
        /// Called after group credits sync; redraws the current page only when the player has no
        /// typed text pending.
        /// </summary>
        internal static void Refresh()
        {
            if(terminal!=null && terminal.textAdded==0) Render();
        }

        /// <summary>
        /// Builds the whole page as text, then shows it by loading the node, whose
        /// clearPreviousText replaces the screen.
        /// </summary>
        static void Render()
        {
            if(terminal==null || !terminal.terminalInUse) return;
            UpgradeSettings settings=UpgradeRuntime.Settings;
            StringBuilder builder=new StringBuilder();
            builder.AppendLine(T("全队升级","CREW UPGRADES"));
            builder.AppendLine(T("团队资金：$","Group credits: $")+terminal.groupCredits);
            // Shown until UpgradeRuntime reports the host state has arrived; the page still lists
            // upgrades meanwhile.
            if(!UpgradeRuntime.Ready)
                builder.AppendLine(T("等待房主同步...","Waiting for the host..."));
            if(selected<0)
            {
                builder.AppendLine(T("输入编号查看效果与价格",
                                    "Enter a number to inspect an upgrade"));
                builder.AppendLine();
                for(int index=0;index<7;index++)
                {
                    UpgradeKind kind=(UpgradeKind)index;
                    int level=UpgradeRuntime.Level(kind);
                    int max=settings.MaxLevel(kind);
                    // Disabled kinds show OFF, maxed ones MAX, otherwise the price of the next
                    // level, so level 2 of 5 lists Price(kind,3).
                    string status=settings.IsEnabled(kind)
                        ? (level<max?"$"+settings.Price(kind,level+1):T("已满级","MAX"))
                        : T("已关闭","OFF");
                    builder.AppendLine((index+1)+". "+
                                       (Chinese ? ChineseNames[index] : EnglishNames[index])+
                                       "   "+level+"/"+max+"   "+status);
                }
                builder.AppendLine();
                builder.AppendLine(T("买一次，全队生效。exit 离开",
                                    "Every purchase benefits the crew. exit to leave"));
            }
            else
            {
                UpgradeKind kind=(UpgradeKind)selected;
                int current=UpgradeRuntime.Level(kind);
                // Capped at the maximum so Effects never indexes past MaxLevel; at 3/3, next is
                // also 3 and both columns show the same values.
                int next=Math.Min(settings.MaxLevel(kind),current+1);
                // Recorded on each detail redraw so a later purchase sends exactly the level this
                // page displayed.
                displayedLevel=current;
                builder.AppendLine((Chinese ? ChineseNames[selected] : EnglishNames[selected])+
                                   "   "+current+"/"+settings.MaxLevel(kind));
                builder.AppendLine(T("当前 → 下一级","Current -> Next"));
                builder.AppendLine();
                Effects(builder,kind,current,next,settings);
                builder.AppendLine();
                if(!settings.IsEnabled(kind))
                    builder.AppendLine(T("此升级已关闭。","This upgrade is disabled."));
                else if(current>=settings.MaxLevel(kind))
                    builder.AppendLine(T("已满级。","Maximum level reached."));
                else builder.AppendLine(T("下一级价格：$","Next level: $")+
                                        settings.Price(kind,next));
                // While a request is pending, the purchase hint is replaced so the player can see
                // it is still in flight.
                builder.AppendLine(UpgradeNetwork.Pending
                    ? T("等待房主确认...","Waiting for host confirmation...")
                    : T("Enter 确认购买 | back 返回",
                        "Enter to purchase | back to return"));
            }
            if(!string.IsNullOrEmpty(message)) builder.AppendLine("\n"+message);

            // Created once and reused; the id and index fields are all set to -1 so the node
            // carries only its text.
            if(node==null)
            {
                node=ScriptableObject.CreateInstance<TerminalNode>();
                node.name="CrewUpgrades.Page";
                node.clearPreviousText=true;
                node.playSyncedClip=-1;
                node.buyItemIndex=node.buyVehicleIndex=node.shipUnlockableID=
                    node.buyRerouteToMoon=node.displayPlanetInfo=
                    node.storyLogFileID=node.creatureFileID=-1;
            }
            node.displayText=builder+"\n";
            // Loading fires the LoadNewNode postfix, which recognises this node and keeps the page
            // open.
            terminal.LoadNewNode(node);
            // Refocuses the input field so the next command can be typed straight away.
            terminal.screenText.ActivateInputField();
            terminal.screenText.Select();
        }

        /// <summary>
        /// Up to two decimals in invariant culture, so 1.5 prints 1.5 and 0.333 prints 0.33, with a
        /// dot decimal point in any locale.
        /// </summary>
        static string N(float value) => value.ToString("0.##",
            System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// Formats a fraction as a percentage: 0.25 prints 25%.
        /// </summary>
        static string P(float value) => N(value*100)+"%";

        /// <summary>
        /// Writes one localized label followed by the current and next values, as label: current
        /// -&gt; next.
        /// </summary>
        static void Row(StringBuilder b,string cn,string en,string current,string next)
        {
            b.AppendLine(T(cn,en)+": "+current+" -> "+next);
        }

        /// <summary>
        /// current and next index the per-level arrays; each array needs an entry for every level
        /// from 0 to MaxLevel.
        /// </summary>
        static void Effects(StringBuilder b,UpgradeKind kind,int current,int next,
                            UpgradeSettings s)
        {
            // Every kind but CompanyRelations reads its per-level arrays at current and next;
            // CompanyRelations shows fixed settings and whether its bonus is active now.
            switch(kind)
            {
                case UpgradeKind.Stamina:
                    Row(b,"体力上限","Capacity",N(s.StaminaCapacity[current]),N(s.StaminaCapacity[next]));
                    Row(b,"奔跑速度","Sprint speed",P(s.SprintSpeed[current]),P(s.SprintSpeed[next]));
                    Row(b,"跳跃消耗整条体力","Jump / full bar",P(s.JumpFraction[current]),P(s.JumpFraction[next]));
                    Row(b,"站立回满 / 秒","Standing recovery / s",N(s.StandingRecoverySeconds[current]),N(s.StandingRecoverySeconds[next]));
                    Row(b,"步行回满 / 秒","Walking recovery / s",N(s.WalkingRecoverySeconds[current]),N(s.WalkingRecoverySeconds[next]));
                    break;
                case UpgradeKind.ActionTraining:
                    Row(b,"脚步传播距离","Footstep range",P(s.FootstepRange[current]),P(s.FootstepRange[next]));
                    Row(b,"蹲行速度 / 原版","Crouch speed / vanilla",P(s.CrouchMultiplier[current]),P(s.CrouchMultiplier[next]));
                    Row(b,"爬梯速度 / 原版","Ladder speed / vanilla",P(s.LadderMultiplier[current]),P(s.LadderMultiplier[next]));
                    Row(b,"剩余上坡减速","Remaining uphill penalty",P(s.UphillPenalty[current]),P(s.UphillPenalty[next]));
                    break;
                case UpgradeKind.Strength:
                    Row(b,"近战暴击率","Melee critical chance",P(s.CritChance[current]),P(s.CritChance[next]));
                    Row(b,"暴击伤害倍率","Critical multiplier",N(s.CritMultiplier[current]),N(s.CritMultiplier[next]));
                    Row(b,"基础伤害加成","Flat damage bonus",
                        s.MeleeBonus[current].ToString(),s.MeleeBonus[next].ToString());
                    b.AppendLine(T("拳击、枪械和对玩家伤害不享受加成。",
                                  "Excludes fists, guns and damage to players."));
                    break;
                case UpgradeKind.CarryWeight:
                    Row(b,"移动与冲刺计算的物重","Weight used for move / sprint",
                        P(s.WeightFraction[current]),P(s.WeightFraction[next]));
                    b.AppendLine(T("不改变物品实际重量与重量显示。",
                                  "Actual item weight and HUD remain unchanged."));
                    break;
                case UpgradeKind.Interaction:
                    Row(b,"指定长按操作所需时间","Allowed hold duration",
                        P(s.HoldDuration[current]),P(s.HoldDuration[next]));
                    Row(b,"交互额外距离","Extra interaction reach",
                        N(s.ReachBonus[current]),N(s.ReachBonus[next]));
                    b.AppendLine(T("仅原版指定操作；不影响保险箱、装弹等。",
                                  "Approved vanilla operations only; excludes safe QTE / reloads."));
                    break;
                case UpgradeKind.Equipment:
                    Row(b,"电池续航 / 原版","Battery lifetime / vanilla",
                        P(s.BatteryLifetime[current]),P(s.BatteryLifetime[next]));
                    Row(b,"Jetpack 加速度","Jetpack acceleration",
                        P(s.JetAcceleration[current]),P(s.JetAcceleration[next]));
                    Row(b,"Jetpack 推进上限","Jetpack force cap",
                        P(s.JetCap[current]),P(s.JetCap[next]));
                    Row(b,"普通传送等待 / 秒","Teleporter wait / s",
                        N(s.NormalTeleportWait[current]),N(s.NormalTeleportWait[next]));
                    Row(b,"逆向传送等待 / 秒","Inverse wait / s",
                        N(s.InverseTeleportWait[current]),N(s.InverseTeleportWait[next]));
                    b.AppendLine(T("不改变传送冷却时间。",
                                  "Teleporter cooldowns are unchanged."));
                    break;
                case UpgradeKind.CompanyRelations:
                    b.AppendLine(T($"解锁后，每个配额周期第 {s.CompanyExplorationCount} 次探索",
                                  $"Once unlocked: after exploration {s.CompanyExplorationCount} of each quota,"));
                    b.AppendLine(T("结束回轨道时，有 "+P(s.CompanyChance)+" 概率",
                                  "a "+P(s.CompanyChance)+" chance on return to orbit"));
                    b.AppendLine(T("获得本周期 ×"+N(s.CompanyMultiplier)+" 收购价。",
                                  "grants x"+N(s.CompanyMultiplier)+" company buying rate for this quota."));
                    b.AppendLine(T("不会逐件抽取。公司拜访不计次数。",
                                  "One roll per quota, not per item. Company visits do not count."));
                    b.AppendLine(T("当前加价：","Bonus now: ")+
                                  (UpgradeRuntime.State.CompanyActive ?
                                   T("生效中","ACTIVE") : T("未生效","inactive")));
                    break;
            }
        }
    }

    /// <summary>
    /// Hooks the game's Terminal so the page intercepts input and follows the terminal's lifecycle.
    /// </summary>
    [HarmonyPatch]
    static class TerminalPatches
    {
        /// <summary>
        /// First priority makes this prefix run before lower-priority prefixes on OnSubmit; its
        /// return value decides whether vanilla OnSubmit runs.
        /// </summary>
        [HarmonyPrefix,HarmonyPriority(Priority.First),HarmonyPatch(typeof(Terminal),"OnSubmit")]
        static bool Submit(Terminal __instance){return UpgradeTerminal.Submit(__instance);}

        /// <summary>
        /// Clears page state whenever the player leaves the terminal; on the exit command this
        /// repeats the Close that Submit already did.
        /// </summary>
        [HarmonyPostfix,HarmonyPatch(typeof(Terminal),"QuitTerminal")]
        static void Quit(){UpgradeTerminal.Close();}

        /// <summary>
        /// __0 is the node being loaded, passed on so NodeChanged can tell the page's own node from
        /// others.
        /// </summary>
        [HarmonyPostfix,HarmonyPatch(typeof(Terminal),"LoadNewNode")]
        static void Node(Terminal __instance,TerminalNode __0){UpgradeTerminal.NodeChanged(__instance,__0);}

        /// <summary>
        /// Redraws after a credits sync so the displayed group balance stays current.
        /// </summary>
        [HarmonyPostfix,HarmonyPatch(typeof(Terminal),"SyncGroupCreditsClientRpc")]
        static void Credits(){UpgradeTerminal.Refresh();}
    }
}
