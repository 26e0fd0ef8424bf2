using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using Resources;

namespace App.Maintenance
{
    /// <summary>
    /// ProcessFinder
    /// </summary>
    class ProcessFinder
    {

        /// <summary>
        /// 查找给定进程的父进程
        /// </summary>
        /// <param name="process_id"></param>
        internal static int? GetParentProcessId(int process_id)
        {
          
            try
            {
                using (ManagementObjectSearcher searcher =
                  new ManagementObjectSearcher(String.Format(StringTable.GetString113(), process_id)))
                {
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        return Convert.ToInt32(mo[StringTable.GetString114()]);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(StringTable.GetString115() + e.Message);
            }

            return null;


        }

        /// <summary>
        /// 是否父子
        /// </summary>
        /// <param name="root"></param>
        /// <param name="process_id"></param>
        /// <date>2019-1-16 10:56:12</date>
        private static bool is_parent_process(int root, int process_id)
        {
            int curr = process_id;
            do
            {
                curr = ObdeLin.PlugCPlus.GetParentProcessId(curr);
                if (curr == 0)
                {
                    return false;
                }
            } while (root != curr);

            return true;

        }

        /// <summary>
        /// 查找给定进程的父子进程
        /// </summary>
        /// <param name="parent_process"></param>
        /// <param name="excepts"></param>
        internal static List<Process> FindRelatedProcesses(Process parent_process, List<Process> excepts)
        {
            Console.WriteLine(StringTable.GetString116());

            List<Process> list = null;
            List<Process> returnlist = new List<Process>();
            try
            {
                list = Process.GetProcesses().ToList<Process>();
                if (list == null) return null;
                foreach (var process in list)
                {
                    try
                    {

                        if (String.IsNullOrEmpty(process.ProcessName))
                        {
                            continue;
                        }
                        if (process.ProcessName.Equals(StringTable.GetString117(), StringComparison.OrdinalIgnoreCase)
                            || process.ProcessName.StartsWith(StringTable.GetString118(), StringComparison.OrdinalIgnoreCase)
                            || process.ProcessName.StartsWith(StringTable.GetString119(), StringComparison.OrdinalIgnoreCase)
                            || process.ProcessName.StartsWith(StringTable.GetString120(), StringComparison.OrdinalIgnoreCase)
                            || process.ProcessName.Equals(StringTable.GetString121(), StringComparison.OrdinalIgnoreCase)
                            || process.ProcessName.Equals(StringTable.GetString122(), StringComparison.OrdinalIgnoreCase)
                            || process.ProcessName.Equals(StringTable.GetString123(), StringComparison.OrdinalIgnoreCase)
                            || process.ProcessName.Equals(StringTable.GetString124(), StringComparison.OrdinalIgnoreCase)
                            || process.ProcessName.Equals(StringTable.GetString125(), StringComparison.OrdinalIgnoreCase)
                            || process.ProcessName.Equals(StringTable.GetString126(), StringComparison.OrdinalIgnoreCase)
                            || process.ProcessName.Equals(StringTable.GetString127(), StringComparison.OrdinalIgnoreCase)
                            || process.ProcessName.Equals(StringTable.GetString128(), StringComparison.OrdinalIgnoreCase)
                            || process.ProcessName.Equals(StringTable.GetString129(), StringComparison.OrdinalIgnoreCase)
                            || process.ProcessName.Equals(StringTable.GetString130(), StringComparison.OrdinalIgnoreCase)
                            || process.ProcessName.Equals(StringTable.GetString131(), StringComparison.OrdinalIgnoreCase)
                            || process.ProcessName.StartsWith(StringTable.GetString132(), StringComparison.OrdinalIgnoreCase)
                            || process.ProcessName.Equals(StringTable.GetString133(), StringComparison.OrdinalIgnoreCase)
                            || process.ProcessName.Equals(StringTable.GetString134(), StringComparison.OrdinalIgnoreCase)
                            || process.ProcessName.Equals(StringTable.GetString135(), StringComparison.OrdinalIgnoreCase)
                            || process.ProcessName.StartsWith(StringTable.GetString136(), StringComparison.OrdinalIgnoreCase)
                            || process.ProcessName.Equals(StringTable.GetString137(), StringComparison.OrdinalIgnoreCase)
                            || process.ProcessName.Equals(StringTable.GetString138(), StringComparison.OrdinalIgnoreCase)
                            || process.ProcessName.Equals(StringTable.GetString139(), StringComparison.OrdinalIgnoreCase)
                            || process.ProcessName.Equals(StringTable.GetString140(), StringComparison.OrdinalIgnoreCase)
                            || process.ProcessName.Equals(StringTable.GetString141(), StringComparison.OrdinalIgnoreCase)
                            || process.ProcessName.Equals(StringTable.GetString142(), StringComparison.OrdinalIgnoreCase)
                            || process.ProcessName.Equals(StringTable.GetString143(), StringComparison.OrdinalIgnoreCase)
                            || process.ProcessName.StartsWith(StringTable.GetString144(), StringComparison.OrdinalIgnoreCase)
                            || process.ProcessName.Equals(StringTable.GetString145(), StringComparison.OrdinalIgnoreCase)
                            || process.ProcessName.Equals(StringTable.GetString146(), StringComparison.OrdinalIgnoreCase)
                            || process.ProcessName.Equals(StringTable.GetString139(), StringComparison.OrdinalIgnoreCase)
                            || process.ProcessName.Equals(StringTable.GetString140(), StringComparison.OrdinalIgnoreCase)
                            || process.ProcessName.Equals(StringTable.GetString147(), StringComparison.OrdinalIgnoreCase)
                            || process.ProcessName.Equals(StringTable.GetString148(), StringComparison.OrdinalIgnoreCase)
                            || process.ProcessName.Equals(StringTable.GetString149(), StringComparison.OrdinalIgnoreCase)
                            || process.ProcessName.Equals(StringTable.GetString150(), StringComparison.OrdinalIgnoreCase)
                            || process.ProcessName.Equals(StringTable.GetString151(), StringComparison.OrdinalIgnoreCase)
                            || process.ProcessName.Equals(StringTable.GetString152(), StringComparison.OrdinalIgnoreCase)
                            || process.ProcessName.Equals(StringTable.GetString153(), StringComparison.OrdinalIgnoreCase)
                            || process.ProcessName.Equals(StringTable.GetString154(), StringComparison.OrdinalIgnoreCase)
                            || process.ProcessName.Equals(StringTable.GetString155(), StringComparison.OrdinalIgnoreCase)
                            || process.ProcessName.StartsWith(StringTable.GetString156(), StringComparison.OrdinalIgnoreCase)
                            )
                        {
                            continue;

                        }


                        bool is_in_except_list = false;

                        foreach (Process except in excepts)
                        {
                            try
                            {
                                if (process == null) continue;
                                if (except.Id == process.Id)
                                {
                                    is_in_except_list = true;
                                    break;
                                }

                            }
                            catch (Exception pe)
                            {
                                Console.WriteLine(StringTable.GetString157() + pe.Message);
                                Console.WriteLine(pe.Message);
                                is_in_except_list = true;
                            }

                        }
                        if (is_in_except_list)
                        {
                            continue;
                        }

                        if (is_parent_process(parent_process.Id, process.Id))
                        {
                            returnlist.Add(process);

                        }
                        else if (!String.IsNullOrEmpty(process.ProcessName) && !String.IsNullOrEmpty(parent_process.ProcessName))
                        {
                            if (parent_process.ProcessName.Equals(process.ProcessName))
                            {
                                returnlist.Add(process);

                            }
                        }

                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(StringTable.GetString157() + e.Message);
                        Console.WriteLine(e.Message);
                    }

                }


            }
            catch (Exception e)
            {
                CacheManager.LogIfNotEmpty(StringTable.GetString158() + e.Message);
                Console.WriteLine(e.Message);
            }
            if (returnlist != null && returnlist.Count > 0)
            {
                return returnlist;
            }
            else
            {
                return null;
            }

        }


    }
}
