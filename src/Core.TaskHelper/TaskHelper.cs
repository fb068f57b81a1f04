/*
 * Keeps a recurring scheduled task that launches the agent updater, and rotates passwords on local
 * Windows services and password-logon scheduled tasks whose accounts match supplied credentials.
 * Init has to run before the password methods, since they log, queue and read configuration
 * through the dependencies it stores. UpdateLocalResources drives rotation: services are changed
 * through WMI, successful ones flagged for restart go to a background restart that reports its
 * outcomes through the message queue, and scheduled tasks are then re-registered with the new
 * password. Both passes add per-resource success or failure entries to one returned list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Core.Configuration;
using Core.EventLogger;
using Core.EventLogger.Enums;
using Core.MessagingQueue;
using Core.RegistryHelper;
using Core.TaskHelper.Interfaces;
using Core.TaskHelper.Models;
using Core.User.Common.Models;
using Microsoft.Win32.TaskScheduler;
using System.Management;


namespace Core.TaskHelper
{
    public class TaskHelper : ITaskHelper    
    {
        private const string TaskName = "Telmevo Updater";
        private const string UpdaterExeName = "AgentUpdater.exe";
        /// <summary>
        /// Command name of the queue message that reports service restart outcomes after a password
        /// change.
        /// </summary>
        private const string UPDATED_SERVICE_ACCOUNT_EVENT = "SERVICEACCOUNTRESTARTEVENT";
        private const int UpdateInterval = 8;  // in hours
        private const int BootLaunchDelay = 5; // in minutes
        /// <summary>
        /// Upper bound in seconds for the random offset added to the default first launch,
        /// spreading agents that register at the same moment.
        /// </summary>
        private const int LaunchRandomizeMax = 20 * 60; //20 minutes, randomizes whenever the updater launches

        /// <summary>
        /// Seconds RestartAgentService waits before exiting the process.
        /// </summary>
        private const int SERVICE_STOP_TIME = 15; 
        /// <summary>
        /// Seconds allowed for each of the stop and the start in RestartService.
        /// </summary>
        private const int SERVICE_CONTROL_WAIT = 30;
        /// <summary>
        /// Seconds RestartServiceAccounts waits before its first restart.
        /// </summary>
        private const int SERVICE_RESTART_DELAY = 30;

        /// <summary>
        /// Null until ReprogramTask sets it; once set, every later CreateUpdateTask call,
        /// ForceUpdateTask included, uses it in place of the 8-hour randomized first launch.
        /// </summary>
        private int? _firstLaunchDelayMinutes;

        private IMessageQueue _messageQueue;
        private IConfiguration _configuration;
        private IEventLogger _eventLogger;


        /// <summary>
        /// Fields are assigned even when the result is false, so a caller that ignores a false
        /// return gets a helper whose later logging or queuing can fail.
        /// </summary>
        public bool Init(TaskHelperParams taskHelperParams)
        {
            _messageQueue = taskHelperParams.MessageQueue;
            _configuration = taskHelperParams.Configuration;
            _eventLogger = taskHelperParams.EventLogger;

            return _messageQueue != null && _configuration != null && _eventLogger != null;
        }

        public void RemoveTask()
        {
            using (TaskService taskService = new TaskService())
            {
                // Passing false means an absent task is not treated as an error.
                taskService.RootFolder.DeleteTask(TaskName, false);
            }
        }
       
        /// <summary>
        /// Builds and registers the updater task under the fixed task name. Because registration
        /// uses CreateOrUpdate, calling it again replaces the existing task, which is how
        /// ReprogramTask and ForceUpdateTask reschedule.
        /// </summary>
        public Task CreateUpdateTask(string installPath)
        {
            string updaterPath = Path.Combine(installPath, UpdaterExeName);

            // Scheduler version 1.2 and above supports the extra settings applied below; older
            // schedulers register the task without them.
            bool useModernApis = TaskService.Instance.HighestSupportedVersion >= new Version(1, 2);
            Random rng = new Random();
            using (TaskService taskService = new TaskService())
            {
                TaskDefinition taskDefinition = taskService.NewTask();
                DateTime firstLaunchTime;
                if (_firstLaunchDelayMinutes.HasValue)
                {
                    firstLaunchTime = DateTime.Now.AddMinutes(_firstLaunchDelayMinutes.Value);
                }
                else
                {
                    // Default first run is 8 hours out plus 0 to 1199 random seconds, for example
                    // rng.Next returning 600 puts it at now + 8h 10m.
                    firstLaunchTime = DateTime.Now.AddHours(UpdateInterval).AddSeconds(rng.Next(LaunchRandomizeMax));
                }                
                var trigger = new TimeTrigger(firstLaunchTime);
                taskDefinition.RegistrationInfo.Description =
                    "Keeps your Telmevo agent up to date.  If this task is disabled or stopped, your Telmevo agent will not be kept up to date, meaning security vulnerabilities that may arise cannot be fixed and features may not work.";
                taskDefinition.RegistrationInfo.Author = "WelbeNia";
                // The time trigger then repeats every 8 hours from that first launch.
                trigger.Repetition.Interval = TimeSpan.FromHours(UpdateInterval);

                taskDefinition.Triggers.Add(trigger);
                // A second trigger starts the updater 5 minutes after each boot, independent of
                // the 8-hour cycle.
                var bootTrigger = new BootTrigger();
                bootTrigger.Delay = TimeSpan.FromMinutes(BootLaunchDelay);
                taskDefinition.Triggers.Add(bootTrigger);

                taskDefinition.Principal.RunLevel = TaskRunLevel.Highest;
                taskDefinition.Settings.DisallowStartIfOnBatteries = false;
                taskDefinition.Settings.StopIfGoingOnBatteries = false;

                // The updater runs with no arguments and with the install folder as its working
                // directory.
                taskDefinition.Actions.Add(new ExecAction(updaterPath, null, installPath));

                if (useModernApis)
                {
                    taskDefinition.Settings.AllowDemandStart = true;
                    taskDefinition.Settings.StartWhenAvailable = true;
                }

                // Runs as SYSTEM through a service-account logon, so no password is stored for
                // this task.
                return taskService.RootFolder.RegisterTaskDefinition(TaskName, taskDefinition, TaskCreation.CreateOrUpdate, "SYSTEM", null, TaskLogonType.ServiceAccount, null);
            }
        }

       

        public void ForceUpdateTask()
        {
            RegistryHelper.RegistryHelper regedit = new RegistryHelper.RegistryHelper();
            using (TaskService taskService = new TaskService())
            {

                // The install path comes from the registry rather than from a caller, then the
                // task is re-registered and started immediately.
                string InstallPath = regedit.GetRegValue("InstallPath");
                Task task = CreateUpdateTask(InstallPath);
                task.Run();
            }
        }

        /// <summary>
        /// The delay persists in the field, so for example minutes = 30 first runs the updater 30
        /// minutes from now and then every 8 hours; minutes = 0 schedules it for now.
        /// </summary>
        public void ReprogramTask(string installPath, int minutes)
        {
            _firstLaunchDelayMinutes = minutes;
            CreateUpdateTask(installPath);
        }

        /// <summary>
        /// Walks every task in every folder and re-registers only those that log on with a stored
        /// password and whose account matches an entry. Unmatched tasks add nothing to the results;
        /// matched ones add a success entry, and any exception adds a failure entry whose
        /// credentials may be null if matching itself threw.
        /// </summary>
        public List<ServiceAccountsUpdateResults> UpdateScheduledTasksAccount(string domain,
            List<ResetPasswords> passwords)
        {
            List<ServiceAccountsUpdateResults> results = new List<ServiceAccountsUpdateResults>();
            using (TaskService ts = new TaskService())
            {                
                foreach (Task t in ts.AllTasks)
                {
                    TaskDefinition definition = t.Definition;
                    
                    // Only password logons store credentials, so other logon types are left alone.
                    if (definition != null
                    && definition.Principal != null
                    && definition.Principal.Account != null
                    && definition.Principal.LogonType == TaskLogonType.Password)
                    {                        
                        ResetPasswords validServiceAccount = null;
                        try {                            
                            Console.WriteLine(t.Definition);
                            Console.WriteLine(t.Name);
                            Console.WriteLine(definition.Principal.LogonType);                            
                            validServiceAccount = GetServiceAccountMatch(definition, domain, passwords);                                                
                            if (validServiceAccount != null)
                            {                                                                
                                // The definition is registered back into the task's own folder
                                // under the same name and account, changing only the stored
                                // password.
                                ts.GetFolder(t.Folder.ToString())
                                .RegisterTaskDefinition(t.Name, definition, TaskCreation.Update, definition.Principal.Account,  validServiceAccount.password, definition.Principal.LogonType, null);
                                results.Add(new ServiceAccountsUpdateResults(validServiceAccount, "Scheduled Task", t.Name, true, ""));
                            }
                        }
                        catch (Exception e)
                        {                            
                            // A failure on one task is recorded with the entry it matched, if any,
                            // and the loop carries on with the rest.
                            results.Add(new ServiceAccountsUpdateResults(validServiceAccount, "Scheduled Task", t.Name, false, e.ToString()));
                        }
                    }                    
                }
            }

            return results;
        }

        /// <summary>
        /// Returns the first entry whose accepted username forms for the domain include the
        /// lowercased task account, so if two entries match, the earlier one in the list wins; null
        /// when none match.
        /// </summary>
        private ResetPasswords GetServiceAccountMatch(TaskDefinition td, string domain, List<ResetPasswords> passwords) {
            for (int i = 0; i < passwords.Count; i++)
            {
                string[] validUsernameFormats = ServiceAccountsHelper.GetValidUsernameFormats(domain, passwords[i].username);
                Console.WriteLine(validUsernameFormats);
                Console.WriteLine(domain);
                Console.WriteLine(passwords[i].username);
                Console.WriteLine(td.Principal.Account.ToLower());
                if (validUsernameFormats.Contains(td.Principal.Account.ToLower()))
                {
                    return passwords[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Services are changed before the background restart is started, and scheduled tasks are
        /// updated afterwards without waiting for it. The method therefore returns before restarts
        /// finish, and their outcomes travel only through the message queue. Any exception is
        /// rethrown wrapped with its full text.
        /// </summary>
        public List<ServiceAccountsUpdateResults> UpdateLocalResources(string domain, List<ResetPasswords> passwords)
        {
            List<ServiceAccountsUpdateResults> results = new List<ServiceAccountsUpdateResults>();
            try
            {
                results.AddRange(UpdateLocalServicesAccount(domain, passwords));
                List<ServiceAccountResource> servicesToRestart = new List<ServiceAccountResource>();
                for(int i = 0; i < results.Count; i++)
                {
                    ServiceAccountsUpdateResults result = results[i];
                    // Success is tested first, so failure entries, such as the WMI error entry
                    // whose credentials are null, never have their credentials read.
                    if (result.Success && result.Credentials.restartServices)
                    {
                        servicesToRestart.Add(result.Resource);
                    }
                }
                // Not awaited: the restart runs in the background and its 30-second delay does not
                // hold up the scheduled task pass.
                System.Threading.Tasks.Task.Run(async () =>
                {
                    // An empty or null domain marks the accounts as local in the reported message.
                    await RestartServiceAccounts(servicesToRestart, string.IsNullOrEmpty(domain));
                });
                results.AddRange(UpdateScheduledTasksAccount(domain, passwords));                
            }
            catch (Exception e)
            {
                throw new Exception("Failed to update service accounts: " + e.ToString());
            }            
            return results;
        }

        public List<ServiceAccountsUpdateResults> UpdateLocalServicesAccount(string domain, List<ResetPasswords> passwords) {
            // Only the name and startname properties are fetched, which is all the matching and
            // the Change call need.
            SelectQuery query = new SelectQuery("select name, startname from Win32_Service");
            List<ServiceAccountsUpdateResults> results = new List<ServiceAccountsUpdateResults>();
            try
            {                                                
                using (var searcher = new ManagementObjectSearcher(query))
                {                                        

                    foreach (ManagementObject service in searcher.Get())
                    {                                                
                        if (service != null)                        
                        {                            
                            ResetPasswords validServiceAccount = null;
                            try
                            {                                
                                validServiceAccount = GetServiceAccountMatch(service, domain, passwords);
                                if (validServiceAccount != null)
                                {                                                                       
                                    // # https://learn.microsoft.com/en-us/windows/win32/cimwin32prov/change-method-in-class-win32-service
                                    object returnValue = service.InvokeMethod("Change", new object[]{null,null,null,null,null,null,service.GetPropertyValue("startname"),validServiceAccount.password,null,null});
                                    // A nonzero return value is the service control manager's refusal.
                                    if (Convert.ToUInt32(returnValue) != 0) throw new Exception($"Win32_Service.Change returned {returnValue}");
                                    results.Add(new ServiceAccountsUpdateResults(validServiceAccount, "Windows Service", service.GetPropertyValue("name").ToString(), true, ""));                                    
                                }                                
                            }
                            catch (Exception e)
                            {
                                // A failure on one service is recorded and enumeration continues
                                // with the next.
                                results.Add(new ServiceAccountsUpdateResults(validServiceAccount, "Windows Service", service.GetPropertyValue("name").ToString(), false, e.ToString()));                                
                            }                            
                        }                        
                    }
                }                
            }
            catch (Exception e)
            {
                // A failure of the query or enumeration itself adds one failure entry named after
                // the WMI class and logs an error event; entries gathered before the failure are
                // kept.
                results.Add(new ServiceAccountsUpdateResults(null, "Windows Service", "Win32_Service", false, e.ToString()));
                string message = $"Error while calling Windows Management Instrumentation. {e.Message}";
                _eventLogger.Log(message, EventLogEntryType.Error, (int)LoggerCodes.WMIError);
            }

            return results;
        }

        /// <summary>
        /// Same first-match rule as the scheduled task overload, but services with no start account
        /// are skipped instead of compared.
        /// </summary>
        private ResetPasswords GetServiceAccountMatch(ManagementObject service, string domain, List<ResetPasswords> passwords)
        {
            for (int i = 0; i < passwords.Count; i++)
            {
                string[] validUsernameFormats = ServiceAccountsHelper.GetValidUsernameFormats(domain, passwords[i].username);
                if (service.GetPropertyValue("startname") != null && validUsernameFormats.Contains(service.GetPropertyValue("startname").ToString().ToLower()))
                {
                    return passwords[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Waits 30 seconds, then restarts the services one at a time, logging each outcome, and
        /// finally sends one queue message holding every outcome. An empty list still waits and
        /// sends a message with no results. Errors outside the per-service step, such as a failed
        /// enqueue, are logged under event 4002.
        /// </summary>
        public async System.Threading.Tasks.Task RestartServiceAccounts(List<ServiceAccountResource> services, bool isLocalAccounts)
        {
            try
            {
                await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(SERVICE_RESTART_DELAY));
                List<(ServiceAccountResource, bool, string)> restartResults = new List<(ServiceAccountResource, bool, string)>();
                for (int i = 0; i < services.Count; i++)
                {
                    ServiceAccountResource service = services[i];
                    bool restartSuccess = false;
                    string error = "";
                    try
                    {
                        RestartService(service);
                        _eventLogger.Log($"Windows Service - {service.ServiceAccountResourceName} - Restart: Success", EventLogEntryType.Information, 11001);
                        restartSuccess = true;                        
                    } catch (Exception e)
                    {
                        _eventLogger.Log($"Windows Service - {service.ServiceAccountResourceName} - Restart: Failed - {e.Message}", EventLogEntryType.Warning, 11000);
                        error = e.Message;
                    }
                    restartResults.Add((service, restartSuccess, error));
                }
                // The same generated id is placed in the payload and passed to the queue, tying
                // the message to its identifier.
                Guid messageId = Guid.NewGuid();
                _messageQueue.EnqueueMessage(new {
                    Command = UPDATED_SERVICE_ACCOUNT_EVENT,
                    messageId = messageId,
                    AgentId = _configuration.AgentId,
                    Data = new
                    {
                        Data = restartResults,
                        ServerName = _configuration.ServerName,
                        IsLocalAccounts = isLocalAccounts
                    }
                }, messageId).Wait();

            } catch (Exception e)
            {
                _eventLogger.Log($"RestartServices Error - {e.Message}", EventLogEntryType.Error, 4002);
            }            
        }
        
        /// <summary>
        /// Only a running service is restarted; one in any other state throws. A stop or start that
        /// does not complete within 30 seconds ends in an exception, which RestartServiceAccounts
        /// records as a failed restart.
        /// </summary>
        public void RestartService(ServiceAccountResource service)
        {
            using (ServiceController sc = new ServiceController(service.ServiceAccountResourceName))
            {
                if (sc.Status == ServiceControllerStatus.Running)
                {
                    // Stop the service.
                    sc.Stop();

                    // Wait for the service to stop.
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(SERVICE_CONTROL_WAIT));
                    if (sc.Status != ServiceControllerStatus.Stopped)
                    {
                        throw new Exception($"Unable to stop service after {SERVICE_CONTROL_WAIT} seconds");
                    }
                    // Start the service.
                    sc.Start();

                    // Wait for the service to start.
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(SERVICE_CONTROL_WAIT));
                    if (sc.Status != ServiceControllerStatus.Running)
                    {
                        throw new Exception("Service start timed out");
                    }
                }
                else
                {
                    throw new Exception("Service is not currently running");
                }
            }
        }

        /// <summary>
        /// Returns at once; 15 seconds later Environment.Exit ends the whole process with code 1,
        /// including any background restart still in progress.
        /// </summary>
        public void RestartAgentService()
        {
            //# This allows us to restart the system agent so we can officially update the service after connecting to the
            //# proper server. Thus allowing us to fetch the appropriate credentials for the service account after migration.
            System.Threading.Tasks.Task.Run(async () => {
                await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(SERVICE_STOP_TIME));
                Environment.Exit(1);
            });            
        }
    }
}
