/*
 * Serves an administrative JSON API for modules, module groups, automation program groups and
 * programs, SMS gateway settings, web interface settings and users, server actions, and driver
 * methods. ProcessRequest picks a section from URL level 3 and a command from level 4, or from
 * level 5 for programs. Handlers read arguments from later URL levels or from the raw request
 * body, change state held by the injected service or the Modules singleton, and persist it through
 * the matching Save call. Most replies are UTF-8 JSON, usually the simple "1"/"0" form from
 * JsonHelper. Exceptions that escape a handler are logged, and the method then returns false.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using EasyIoT.Utility;
using WebGateway;
using SystemLogger;
using GenericDriver;
using EasyIoT.Data;
using EasyIoT.Automation;
using SMSGateway;

namespace EasyIoT.Service.Handler
{
	//This class handes global system configuration.
    public class Config
    {
		/// <summary>
		/// Assigned once in the constructor. Every handler reads and persists state through it:
		/// groups, the automation engine, system config, the SMS service, the database engine,
		/// driver lookup and the admin check.
		/// </summary>
		private EasyIoTService _easyIoTService;

		//Constructor.
		public Config(EasyIoTService EasyIoTService)
        {
			_easyIoTService = EasyIoTService;
        }

		//Process request provide API for administration(Driver admin and Modules configuration).
		public bool ProcessRequest(WebServiceGatewayContex webContext)
		{
			// True means a handler took the request, including role-denied requests, which get no
			// body. It stays false when no command matches, Module/List is not a GET,
			// Module/Update is not a POST, the program id is not found, a driver call leaves an
			// empty response, or an exception is thrown first.
			bool retVal = false;

            // One catch covers every section, so malformed JSON, a null body list or a failed
            // reflection lookup is logged rather than propagated to the caller.
            try
			{
				//Prepare JSON response.
				string response = string.Empty;

				//Select command base on first level.
				switch (webContext.getUrlLevel(3))
				{
					//Module configuration.
					case "Module":
						// URL level 4 selects the module command. Only List requires a GET and
						// only Update requires a POST; SaveAll accepts any method.
						switch (webContext.getUrlLevel(4))
						{
							//Get configuration.
							case "List":

								//Create Response.
								if (webContext.IsGetMethod())
								{
									// The JSON is assembled by string concatenation. Free-text
									// fields go through JsonConvert.ToString, which adds quotes
									// and escaping. DeviceType and AvreageInterval are placed
									// between literal quotes unescaped. Boolean flags are emitted
									// as the quoted strings "true" and "false".
									response = "[";

									// Iterates the module list of the shared Modules singleton,
									// the same list that SaveAll and Update change.
									foreach (Module module in Modules.Instance.ModuleList)
									{
										// Each module opens its Properties array with a trailing
										// space so that the cut at the end always removes one
										// throwaway character.
										response = response + "{\"Address\":" + JsonConvert.ToString(module.Address) + ",\"Description\":" +
										JsonConvert.ToString(module.Description) + ",\"DeviceType\":\"" +
											module.DeviceType + "\",\"Domain\":" + 
										                           JsonConvert.ToString(module.Domain) + ",\"Properties\":[ ";

										foreach (ModuleParameter p in module.Properties)
										{
											// Every property ends with a comma. UpdateTime uses
											// the "u" universal sortable pattern, which separates
											// date and time with a space; replacing that space
											// with T gives an ISO 8601 style timestamp that ends
											// in Z.
											response = response + "{\"Name\":" + JsonConvert.ToString(p.Name) +
												",\"Description\":" + JsonConvert.ToString(p.Description) +
												",\"Unit\":" + JsonConvert.ToString(p.Unit) +
												",\"AvreageInterval\":\"" + p.AvreageInterval +
												"\",\"LogToDatabase\":\"" + (p.LogToDatabase ? "true" : "false") +
												"\",\"ChartSteps\":\"" + (p.ChartSteps ? "true" : "false") +
												"\",\"DisableUINotification\":\"" + (p.DisableUINotification ? "true" : "false") +
												"\",\"UpdateTime\":\"" + (p.UpdateTime.ToString("u").Replace(" ", "T")) +
												"\",\"Value\":" + JsonConvert.ToString(p.Value) + "},";
										}

										// Dropping the last character removes either the trailing
										// comma of the last property or, when there were none, the
										// placeholder space. That gives "Properties":[] for an
										// empty module instead of a dangling comma.
										response = response.Substring(0, response.Length - 1) + "]},";
									}
									
									// The buffer is still "[" (length 1) only when no module was
									// written. Otherwise it ends with "]}," and the comma is
									// replaced by the closing bracket, so both cases yield valid
									// arrays.
									if (response.Length > 1)
									{
										response = response.Substring(0, response.Length - 1) + "]";
									}
									else
									{
										response = response + "]";
									}

									// Wraps the array as {"Modules": [...]}.
									response = "{ \"Modules\": " + response + "}";

									webContext.Context.Response.ContentType = "application/json";
									webContext.Context.Response.ContentEncoding = Encoding.UTF8;
									WebUtility.WriteStringToContext(webContext.Context, response);

									retVal = true;
								}

								// A non-GET request reaches here with retVal still false and no
								// body written.
								break;
							//Save configuration.
							case "SaveAll":
								//Check user role.
								if (_easyIoTService.IsAdmin(webContext) == false)
								{
									// Role denied: the method returns true without writing a body
									// or setting a status code. Every admin-gated branch follows
									// this same pattern.
									retVal = true;
									break;
								}

								string responseText;

								// Reads the whole body, which must be a JSON array of modules.
								StreamReader saveInputCommandStream = new StreamReader (webContext.Context.Request.InputStream);
								responseText = saveInputCommandStream.ReadToEnd ();

								// Invalid JSON throws into the outer catch before anything is
								// saved. A body of null yields a null list, and the foreach below
								// then throws into the same catch.
								List<Module> newModules = JsonConvert.DeserializeObject<List<Module>> (responseText);
									
								// Each entry is handled in its own try, so a bad entry is skipped
								// silently and the rest still apply.
								foreach (Module newModule in newModules)
								{
									try
									{
										// Modules are identified by Address and Domain together.
										// Entries with no match are ignored here, whereas Update
										// adds them.
										Module existingModule = Modules.Instance.ModuleList.Find(
										                        delegate(Module m){
											return m.Address == newModule.Address && m.Domain == newModule.Domain;});

										if (existingModule != null)
										{
											//Update module description
											existingModule.Description = newModule.Description;
											// Description and DeviceType are overwritten. Existing
											// parameters keep their values and settings.
											// Parameters whose names are new are appended, and
											// nothing is removed.
											existingModule.DeviceType = newModule.DeviceType;

											//Update new module addition.
											foreach (ModuleParameter newParameter in newModule.Properties)
											{
												ModuleParameter existingParameter = existingModule.Properties.Find(
													delegate(ModuleParameter p) { return p.Name == newParameter.Name; });

												if (existingParameter == null)
												{
													existingModule.Properties.Add(newParameter);
												}
											}
										}
									}
									catch (Exception)
									{
									}
								}

								// Saves after the loop even when every entry failed, which
								// rewrites the unchanged list.
								Modules.Instance.SaveModules();

								//Prepare JSON response.
								response = JsonHelper.GetSimpleResponse("1");

								webContext.Context.Response.ContentType = "application/json";
								webContext.Context.Response.ContentEncoding = Encoding.UTF8;
								WebUtility.WriteStringToContext(webContext.Context, response);

								retVal = true;
								break;
							//Update module.
							case "Update":
								//Check user role.
								if (_easyIoTService.IsAdmin(webContext) == false)
								{
									retVal = true;
									break;
								}

								//Procced only with HTTP POST method.
								if(webContext.IsPostMethod())
								{
									// The body holds a single Module in JSON.
									string json = new StreamReader(webContext.Context.Request.InputStream).ReadToEnd();
									Module newModule = JsonConvert.DeserializeObject<Module>(json);

									Module existingModule = Modules.Instance.ModuleList.Find(
										delegate(Module m) { return m.Address == newModule.Address && m.Domain == newModule.Domain; });

									//Create new module if not exist.
									if (existingModule == null)
									{
										// An unknown Address and Domain pair adds the deserialized
										// module as a whole, with all its parameters.
										Modules.Instance.ModuleList.Add(newModule);
									}
									else
									{
										existingModule.Description = newModule.Description;
										existingModule.DeviceType = newModule.DeviceType;
										// Each incoming parameter is handled by name. A new name
										// is appended. An existing parameter with UIUpdate set
										// receives the value and the display and logging settings.
										// An existing parameter without UIUpdate is left
										// untouched. Name and UpdateTime are never copied.
										foreach (ModuleParameter newParameter in newModule.Properties)
										{
												ModuleParameter existingParameter = existingModule.Properties.Find(
													delegate(ModuleParameter mp) { return mp.Name == newParameter.Name; });

												if (existingParameter == null)
												{
													existingModule.Properties.Add(newParameter);
												}
												else if (newParameter.UIUpdate == true)
												{
													existingParameter.Value = newParameter.Value;
													existingParameter.LogToDatabase = newParameter.LogToDatabase;
													existingParameter.ChartSteps = newParameter.ChartSteps;
													existingParameter.DisableUINotification = newParameter.DisableUINotification;																											
													existingParameter.Description = newParameter.Description;
													existingParameter.Unit = newParameter.Unit;
													existingParameter.AvreageInterval = newParameter.AvreageInterval;
												}
										}

										//Check for paramreter deletion.
										List<ModuleParameter> deleteParameterList = new List<ModuleParameter>();
										// Existing parameters whose names are absent from the
										// request are collected first and removed afterwards,
										// because removing from a List while enumerating it throws
										// InvalidOperationException. Example: existing A,B,C and
										// incoming A,C,D gives D appended, B removed, and A,C,D
										// left.
										foreach (ModuleParameter parameter in existingModule.Properties)
										{
											ModuleParameter existingParameter = newModule.Properties.Find(
												delegate(ModuleParameter mp) { return mp.Name == parameter.Name; });
							
											if (existingParameter == null)
											{
												deleteParameterList.Add(parameter);
											}
										}

										foreach (ModuleParameter deleteParameter in deleteParameterList)
										{
											existingModule.Properties.Remove(deleteParameter);
										}
											
										deleteParameterList.Clear();
									}

									// Persists whether the module was added or merged.
									Modules.Instance.SaveModules();

										//Response
									response = JsonHelper.GetSimpleResponse("1");

									webContext.Context.Response.ContentType = "application/json";
									webContext.Context.Response.ContentEncoding = Encoding.UTF8;
									WebUtility.WriteStringToContext(webContext.Context, response);

									retVal = true;
								}
								break;
							default:
								break;
						}
						break;
					//Group configuration.
					case "Group":
							// Group List needs no admin role. Add, SaveAll, Rename and Delete each
							// check it.
							switch (webContext.getUrlLevel(4))
						{
							//Get configuration.
						case "List":
							
							// Built with the same trailing-comma scheme as the module list. Each
							// group lists only the Domain and Address of its modules, and the
							// space after "[" turns an empty group into "Modules":[].
							response = "[";
							
							foreach (Group group in _easyIoTService.Groups)
							{
								response = response + "{\"GroupName\":" + JsonConvert.ToString(group.GroupName) + ",\"Modules\":[ ";
								
								foreach (Module module in group.Modules)
								{
									response = response + "{\"Domain\":" + 
										JsonConvert.ToString(module.Domain) + ",\"Address\":" + JsonConvert.ToString(module.Address) + "},";
								}
								
								response = response.Substring(0, response.Length - 1) + "]},";
							}
							
							if (response.Length > 1)
							{
								response = response.Substring(0, response.Length - 1) + "]";
							}
							else
							{
								response = response + "]";
							}
							
							response = "{ \"Groups\": " + response + "}";

							webContext.Context.Response.ContentType = "application/json";
							webContext.Context.Response.ContentEncoding = Encoding.UTF8;
							WebUtility.WriteStringToContext(webContext.Context, response);
							
							retVal = true;
							
							break;
						case "Add":
							//Check user role.
							if (_easyIoTService.IsAdmin(webContext) == false)
							{
								retVal = true;
								break;
							}

							// The body is the new group's name as plain text, passed to AddGroup
							// unparsed.
							string inputCommandAdd = new StreamReader(webContext.Context.Request.InputStream).ReadToEnd();

							// An empty body returns "0" with the default status. A false from
							// AddGroup returns "0" with status 500. SaveGroups runs only after a
							// successful add.
							if(inputCommandAdd != string.Empty)
							{
								if(_easyIoTService.AddGroup(inputCommandAdd))
								{
									response = JsonHelper.GetSimpleResponse("1");
									_easyIoTService.SaveGroups();
								}
								else
								{
									response = JsonHelper.GetSimpleResponse("0");
									webContext.Context.Response.StatusCode = 500;
								}
							}
							else
							{
								response = JsonHelper.GetSimpleResponse("0");
							}

							webContext.Context.Response.ContentType = "application/json";
							webContext.Context.Response.ContentEncoding = Encoding.UTF8;
							WebUtility.WriteStringToContext(webContext.Context, response);
							
							retVal = true;

							break;						
						case "SaveAll":
							//Check user role.
							if (_easyIoTService.IsAdmin(webContext) == false)
							{
								retVal = true;
								break;
							}

							string responseGroup;
							
							StreamReader saveGroupInputCommandStream = new StreamReader(webContext.Context.Request.InputStream);
							responseGroup = saveGroupInputCommandStream.ReadToEnd();
							
							// The body is a JSON array of groups, and each entry's module list
							// replaces the existing one.
							List<Group> newGroups = JsonConvert.DeserializeObject<List<Group>>(responseGroup);
							
							// The predicate captures i, and Find runs synchronously, so it
							// compares against the current entry.
							for (int i = 0; i < newGroups.Count; i++)
							{
								try
								{
									Group groupFind = _easyIoTService.Groups.Find(
										delegate(Group g) { return g.GroupName == newGroups[i].GroupName; });
									
									if (groupFind != null)
									{
										// Only groups already known by name are updated; unknown
										// names are skipped and never created. Clear empties the
										// old list object itself before the reference is replaced,
										// so anything still holding that list sees it empty.
										groupFind.Modules.Clear();
										groupFind.Modules = newGroups[i].Modules;
									}
								}
								catch (Exception)
								{
								}
							}
																		
							_easyIoTService.SaveGroups();
							
							//Prepare JSON response.
							response = JsonHelper.GetSimpleResponse("1");
							
							webContext.Context.Response.ContentType = "application/json";
							webContext.Context.Response.ContentEncoding = Encoding.UTF8;
							WebUtility.WriteStringToContext(webContext.Context, response);
							
							retVal = true;
							break;
						case "Rename":
							//Check user role.
							if (_easyIoTService.IsAdmin(webContext) == false)
							{
								retVal = true;
								break;
							}

							// The old name comes from URL level 5 and is URL-decoded. The new name
							// is the raw body, taken as is.
							string oldName = HttpUtility.UrlDecode(webContext.getUrlLevel(5));

							StreamReader inputCommandStreamRen  = new StreamReader(webContext.Context.Request.InputStream);
							string newName = inputCommandStreamRen.ReadToEnd();
							
							Group groupItem = _easyIoTService.Groups.Find(
								delegate(Group g) { return g.GroupName == oldName; });

							Group groupExists = _easyIoTService.Groups.Find(
								delegate(Group g) { return g.GroupName == newName; });

							// Renames only when the new name is non-empty and unused and the old
							// group exists; otherwise the reply is "0" with status 500. Renaming
							// "A" to "A" fails because groupExists finds A itself.
							if (newName != "" && groupExists == null && groupItem != null)
							{
								groupItem.GroupName = newName;
								_easyIoTService.SaveGroups();
								response = JsonHelper.GetSimpleResponse("1");
							}
							else
							{
								webContext.Context.Response.StatusCode = 500;
								response = JsonHelper.GetSimpleResponse("0");
							}
							
							webContext.Context.Response.ContentType = "application/json";
							webContext.Context.Response.ContentEncoding = Encoding.UTF8;
							WebUtility.WriteStringToContext(webContext.Context, response);
							
							retVal = true;							
							break;
						case "Delete":
							//Check user role.
							if (_easyIoTService.IsAdmin(webContext) == false)
							{
								retVal = true;
								break;
							}

							StreamReader inputCommandStreamDel  = new StreamReader(webContext.Context.Request.InputStream);
							// The group name comes from the body here, whereas
							// AutomationGroup/Delete reads it from URL level 5.
							string groupName = inputCommandStreamDel.ReadToEnd();
							Group deleteGroup = null;
							// Starts true, so deleting a name that is not found still reports "1".
							// Only a false from SaveGroups reports "0". An exception inside the
							// try is swallowed and keeps the last value.
							bool groupsSaved = true;
							
							try
							{
								deleteGroup = _easyIoTService.Groups.Find(
									delegate(Group g) { return g.GroupName == groupName; });
								
								if (deleteGroup != null)
								{
									_easyIoTService.Groups.Remove(deleteGroup);
									groupsSaved = _easyIoTService.SaveGroups();
								}
							}
							catch{}
							
							response = JsonHelper.GetSimpleResponse(groupsSaved ? "1" : "0");
							
							webContext.Context.Response.ContentType = "application/json";
							webContext.Context.Response.ContentEncoding = Encoding.UTF8;
							WebUtility.WriteStringToContext(webContext.Context, response);
							
							retVal = true;
							break;
						default:
							break;
						}
						break;
					//Configuration of automation definitions.
					case "AutomationGroup":
						switch (webContext.getUrlLevel(4))
						{
						//Get configuration.
						case "List":
							
							// The whole program group list, programs included, is serialized by
							// Json.NET with no role check.
							response = JsonConvert.SerializeObject(_easyIoTService.AutomationEngine.ProgramGroupList);
							
							webContext.Context.Response.ContentType = "application/json";
							webContext.Context.Response.ContentEncoding = Encoding.UTF8;
							WebUtility.WriteStringToContext(webContext.Context, response);
								
							retVal = true;
							
							break;
						// Follows the same rules as Group/Add, but the group is created and saved
						// by the automation engine.
						case "Add":
							//Check user role.
							if (_easyIoTService.IsAdmin(webContext) == false)
							{
								retVal = true;
								break;
							}

							string inputCommandAdd = new StreamReader(webContext.Context.Request.InputStream).ReadToEnd();

							if(inputCommandAdd != string.Empty)
							{
								if(_easyIoTService.AutomationEngine.AddGroup(inputCommandAdd))
								{
									response = JsonHelper.GetSimpleResponse("1");
									_easyIoTService.AutomationEngine.Save();					    
								}
								else
								{
									response = JsonHelper.GetSimpleResponse("0");
									webContext.Context.Response.StatusCode = 500;
								}
							}
							else
							{
								response = JsonHelper.GetSimpleResponse("0");
							}
							
							webContext.Context.Response.ContentType = "application/json";
							webContext.Context.Response.ContentEncoding = Encoding.UTF8;
							WebUtility.WriteStringToContext(webContext.Context, response);
							
							retVal = true;							
						
							break;						
						case "SaveAll":
							//Check user role.
							if (_easyIoTService.IsAdmin(webContext) == false)
							{
								retVal = true;
								break;
							}

							string responseGroup;
							
							StreamReader saveGroupInputCommandStream = new StreamReader(webContext.Context.Request.InputStream);
							responseGroup = saveGroupInputCommandStream.ReadToEnd();
							
							// Deserialized into the same LockedList type the engine uses, so it
							// can be matched against ProgramGroupList.
							LockedList<ProgramGroup> newGroups = JsonConvert.DeserializeObject<LockedList<ProgramGroup>>(responseGroup);
							
							for (int i = 0; i < newGroups.Count; i++)
							{
								try
								{
									ProgramGroup groupFind = _easyIoTService.AutomationEngine.ProgramGroupList.Find(
										delegate(ProgramGroup g) { return g.GroupName == newGroups[i].GroupName; });
									
									if (groupFind != null)
									{
										// The new program list is assigned before LoadPrograms, so
										// the engine loads the programs that the group now holds.
										// Groups that are not matched by name are skipped.
										groupFind.Programs.Clear();
										groupFind.Programs = newGroups[i].Programs;
										_easyIoTService.AutomationEngine.LoadPrograms(groupFind.Programs);
									}
								}
								catch (Exception)
								{
								}
							}
							
							// Saves once after all groups, even when every entry was skipped.
							_easyIoTService.AutomationEngine.Save();
							
							//Prepare JSON response.
							response = JsonHelper.GetSimpleResponse("1");
							
							webContext.Context.Response.ContentType = "application/json";
							webContext.Context.Response.ContentEncoding = Encoding.UTF8;
							WebUtility.WriteStringToContext(webContext.Context, response);
							
							retVal = true;
							break;
						case "Rename":
							//Check user role.
							if (_easyIoTService.IsAdmin(webContext) == false)
							{
								retVal = true;
								break;
							}

							// Same rename rules as Group/Rename: the old name is decoded from URL
							// level 5, the new name is the raw body, and a failure sets status
							// 500.
							string oldName = HttpUtility.UrlDecode(webContext.getUrlLevel(5));

							StreamReader inputCommandStreamRen  = new StreamReader(webContext.Context.Request.InputStream);
							string newName = inputCommandStreamRen.ReadToEnd();
							
							ProgramGroup groupItem = _easyIoTService.AutomationEngine.ProgramGroupList.Find(
								delegate(ProgramGroup g) { return g.GroupName == oldName; });
							
							ProgramGroup groupExists = _easyIoTService.AutomationEngine.ProgramGroupList.Find(
								delegate(ProgramGroup g) { return g.GroupName == newName; });
							
							if (newName != "" && groupExists == null && groupItem != null)
							{
								groupItem.GroupName = newName;
								_easyIoTService.AutomationEngine.Save();
								response = JsonHelper.GetSimpleResponse("1");
							}
							else
							{
								webContext.Context.Response.StatusCode = 500;
								response = JsonHelper.GetSimpleResponse("0");
							}
							
							webContext.Context.Response.ContentType = "application/json";
							webContext.Context.Response.ContentEncoding = Encoding.UTF8;
							WebUtility.WriteStringToContext(webContext.Context, response);
							
							retVal = true;							
							break;
						case "Delete":
							//Check user role.
							if (_easyIoTService.IsAdmin(webContext) == false)
							{
								retVal = true;
								break;
							}

							// The name is decoded from URL level 5. The reply is always "1",
							// whether or not a group was found and removed.
							string groupName = HttpUtility.UrlDecode(webContext.getUrlLevel(5));

							ProgramGroup deleteGroup = null;
							
							try
							{
								deleteGroup = _easyIoTService.AutomationEngine.ProgramGroupList.Find(
									delegate(ProgramGroup g) { return g.GroupName == groupName; });
								
								if (deleteGroup != null)
								{
									_easyIoTService.AutomationEngine.ProgramGroupList.Remove(deleteGroup);
									_easyIoTService.AutomationEngine.Save();
								}
							}
							catch{}
							
							response = JsonHelper.GetSimpleResponse("1");
							
							webContext.Context.Response.ContentType = "application/json";
							webContext.Context.Response.ContentEncoding = Encoding.UTF8;
							WebUtility.WriteStringToContext(webContext.Context, response);
							
							retVal = true;
							break;					
						case "AddProgram":
							//Check user role.
							if (_easyIoTService.IsAdmin(webContext) == false)
							{
								retVal = true;
								break;
							}
							
							// The body is a ProgramContainer in JSON. Its deserialized fields are
							// kept except those overwritten below.
							string inputProgramCommmand = new StreamReader(webContext.Context.Request.InputStream).ReadToEnd();
							ProgramContainer newProgram = JsonConvert.DeserializeObject<ProgramContainer>(inputProgramCommmand);
							// Links the program to the service, then replaces any id sent in the
							// body with one issued by the engine. The source code is always reset
							// to the template with empty Setup and Run, so any source sent in the
							// body is discarded.
							newProgram.SetService(_easyIoTService);
							newProgram.ProgramId = _easyIoTService.AutomationEngine.GetNewProgramId();
							newProgram.SourceCode = @"
/*
  This code is running one time when program is enabled
*/
public void Setup()
{
}

/*
  This code is running periodicaly when program is enabled. 
  Cron job detirmine running period.
*/
public void Run()
{
}
                ";
							// The target group name is URL level 5, decoded inside the predicate
							// for each group compared.
							ProgramGroup groupAdd = _easyIoTService.AutomationEngine.ProgramGroupList.Find(
								delegate(ProgramGroup g) { return g.GroupName == HttpUtility.UrlDecode(webContext.getUrlLevel(5)); });
							
							// A missing group or a false from AddProgram returns "0" with the
							// default status, and nothing is saved.
							if (groupAdd != null)
							{
								if (_easyIoTService.AutomationEngine.AddProgram(groupAdd, newProgram))
								{
									response = JsonHelper.GetSimpleResponse("1");
									_easyIoTService.AutomationEngine.Save();								
								}
								else
								{
									response = JsonHelper.GetSimpleResponse("0");
								}
							}
							else
							{
								response = JsonHelper.GetSimpleResponse("0");
							}

							webContext.Context.Response.ContentType = "application/json";
							webContext.Context.Response.ContentEncoding = Encoding.UTF8;
							WebUtility.WriteStringToContext(webContext.Context, response);
							
							retVal = true;							
							break;		
						default:
							break;
						}						
						break;
					//Configuration by program Id.
					case "AutomationProgram":
						//Check user role; any user may list a program.
						if (webContext.getUrlLevel(5) != "List" && _easyIoTService.IsAdmin(webContext) == false)
						{
							retVal = true;
							break;
						}
							// The program id is URL level 4. A non-numeric value makes TryParse
							// set 0, and that 0 is then looked up. A null result skips every
							// command and leaves retVal false.
							int programId = 0;
						int.TryParse(webContext.getUrlLevel(4), out programId);
							ProgramContainer selectProgram = _easyIoTService.AutomationEngine.GetProgramById(programId);
							
							if (selectProgram != null)
							{
								// The command is URL level 5, and its argument, where one is used,
								// is level 6.
								switch (webContext.getUrlLevel(5))
								{
								//Get configuration.
								case "List":
									
									response = JsonConvert.SerializeObject(selectProgram);
									
									webContext.Context.Response.ContentType = "application/json";
									webContext.Context.Response.ContentEncoding = Encoding.UTF8;
									WebUtility.WriteStringToContext(webContext.Context, response);
									
									retVal = true;
									
									break;

								case "SetEnabled":
									// "1" enables the program and schedules it. Any other value,
									// including an empty one, disables it and removes it from the
									// scheduler. The reply reports the resulting Enabled flag.
									if (webContext.getUrlLevel(6) == "1")
									{
										selectProgram.Enabled = true;
										_easyIoTService.AutomationEngine.AddToScheduler(selectProgram);
									}									
									else
									{
										selectProgram.Enabled = false;
										_easyIoTService.AutomationEngine.RemoveFromScheduler(selectProgram);
									}
									
									_easyIoTService.AutomationEngine.Save();
									
									response = JsonHelper.GetSimpleResponse((selectProgram.Enabled ? "1" : "0"));
									
									webContext.Context.Response.ContentType = "application/json";
									webContext.Context.Response.ContentEncoding = Encoding.UTF8;
									WebUtility.WriteStringToContext(webContext.Context, response);
									
									retVal = true;
									break;
								case "Rename":
									// The new name is decoded from URL level 6. If
									// GetProgramByName finds any program with that name, the
									// rename is refused with "0".
									string newName = HttpUtility.UrlDecode(webContext.getUrlLevel(6));
									
									ProgramContainer programExists = _easyIoTService.AutomationEngine.GetProgramByName(newName);
									
									if (newName != "" && programExists == null)
									{
										selectProgram.Name = newName;
										_easyIoTService.AutomationEngine.Save();
										
										response = JsonHelper.GetSimpleResponse("1");
									}
									else
									{
										response = JsonHelper.GetSimpleResponse("0");
									}
									
									webContext.Context.Response.ContentType = "application/json";
									webContext.Context.Response.ContentEncoding = Encoding.UTF8;
									WebUtility.WriteStringToContext(webContext.Context, response);
									
									retVal = true;							
									break;
								case "SetCron":
									// The decoded cron expression is stored, and AddToScheduler is
									// called whether or not the program is enabled.
									selectProgram.CronExpression = HttpUtility.UrlDecode(webContext.getUrlLevel(6));
									_easyIoTService.AutomationEngine.AddToScheduler(selectProgram);
									_easyIoTService.AutomationEngine.Save();
									
									response = JsonHelper.GetSimpleResponse("1");
									
									webContext.Context.Response.ContentType = "application/json";
									webContext.Context.Response.ContentEncoding = Encoding.UTF8;
									WebUtility.WriteStringToContext(webContext.Context, response);
									
									retVal = true;
									break;
								case "Delete":
										// Searches every group for a program with the selected id
										// and removes the selected instance from that group. The
										// break leaves the inner loop at once after the list has
										// changed.
										foreach (ProgramGroup group in _easyIoTService.AutomationEngine.ProgramGroupList)
										{
											foreach (ProgramContainer program in group.Programs)
											{
												if (program.ProgramId == selectProgram.ProgramId)
												{
													group.Programs.Remove(selectProgram); 
													break;
												}
											}
										}
									
									_easyIoTService.AutomationEngine.Save();
									
									response = JsonHelper.GetSimpleResponse("1");
									
									webContext.Context.Response.ContentType = "application/json";
									webContext.Context.Response.ContentEncoding = Encoding.UTF8;
									WebUtility.WriteStringToContext(webContext.Context, response);
									
									retVal = true;
									break;
								case "Update":
									// Only SourceCode is taken from the posted program. The code
									// is compiled, then saved, and the program is rescheduled
									// after the reply text is taken.
									selectProgram.SourceCode = JsonConvert.DeserializeObject<ProgramContainer>(
										new StreamReader(webContext.Context.Request.InputStream).ReadToEnd()).SourceCode;
									selectProgram.CSharpCompile();
									_easyIoTService.AutomationEngine.Save();
									
									// The Errors string from the compile becomes the response body
									// as is, under a JSON content type.
									response = selectProgram.Errors;
									
									_easyIoTService.AutomationEngine.AddToScheduler(selectProgram);
									
									webContext.Context.Response.ContentType = "application/json";
									webContext.Context.Response.ContentEncoding = Encoding.UTF8;
									WebUtility.WriteStringToContext(webContext.Context, response);
									
									retVal = true;
									break;
								default:
									break;
								}
							}			
						
						break;
						//Configuration of SMS gateway.
					case "Smsinterface":
						//Check user role.
						if (_easyIoTService.IsAdmin(webContext) == false)
						{
							// Every SMS command requires the admin role.
							retVal = true;
							break;
						}
						
						switch (webContext.getUrlLevel(4))
						{
						case "GetEnabled":
							//Create Response.
							response = JsonHelper.GetSimpleResponse((_easyIoTService.SystemConfig.SmsGateway.Enabled ? "1" : "0"));
							
							webContext.Context.Response.ContentType = "application/json";
							webContext.Context.Response.ContentEncoding = Encoding.UTF8;
							WebUtility.WriteStringToContext(webContext.Context, response);
							
							retVal = true;
							
							break;
						case "SetEnabled":
							if (webContext.getUrlLevel(5) == "1")
							{
								// Enabled stores the result of Start, so a start that fails is
								// saved and reported as "0".
								_easyIoTService.SystemConfig.SmsGateway.Enabled = _easyIoTService.SMSService.Start();
							}
							else
							{
								_easyIoTService.SMSService.Stop();
								_easyIoTService.SystemConfig.SmsGateway.Enabled = false;
							}
							
							_easyIoTService.SaveSystemConfig();
							
							response = JsonHelper.GetSimpleResponse((_easyIoTService.SystemConfig.SmsGateway.Enabled ? "1" : "0"));
							
							webContext.Context.Response.ContentType = "application/json";
							webContext.Context.Response.ContentEncoding = Encoding.UTF8;
							WebUtility.WriteStringToContext(webContext.Context, response);
							
							retVal = true;
							break;
						case "GetPort":
							response = JsonHelper.GetSimpleResponse(_easyIoTService.SystemConfig.SmsGateway.PortName);
							
							webContext.Context.Response.ContentType = "application/json";
							webContext.Context.Response.ContentEncoding = Encoding.UTF8;
							WebUtility.WriteStringToContext(webContext.Context, response);
							
							retVal = true;
							
							break;
						case "SetPort":
								// Device paths arrive as two URL segments. For example,
								// .../SetPort/dev/ttyUSB0 becomes "/dev/ttyUSB0", while a single
								// segment such as COM3 is used as is.
								if (webContext.getUrlLevel(6) == "")
								{
									_easyIoTService.SystemConfig.SmsGateway.PortName = webContext.getUrlLevel(5);
								}
								else
								{
									_easyIoTService.SystemConfig.SmsGateway.PortName = "/"+webContext.getUrlLevel(5)+"/"+webContext.getUrlLevel(6);
								}
							
							// After assigning the port to the service, the config takes the value
							// back from the service, so the saved and reported name is whatever
							// SMSService holds.
							_easyIoTService.SMSService.PortName = _easyIoTService.SystemConfig.SmsGateway.PortName;
							_easyIoTService.SystemConfig.SmsGateway.PortName = _easyIoTService.SMSService.PortName;
							
							_easyIoTService.SaveSystemConfig();
							
							response = JsonHelper.GetSimpleResponse(_easyIoTService.SMSService.PortName);
							
							webContext.Context.Response.ContentType = "application/json";
							webContext.Context.Response.ContentEncoding = Encoding.UTF8;
							WebUtility.WriteStringToContext(webContext.Context, response);
							
							retVal = true;
							
							break;
						case "GetAlowedSender":
							response = JsonHelper.GetSimpleResponse(_easyIoTService.SystemConfig.SmsGateway.AlowedSender);
							
							webContext.Context.Response.ContentType = "application/json";
							webContext.Context.Response.ContentEncoding = Encoding.UTF8;
							WebUtility.WriteStringToContext(webContext.Context, response);
							
							retVal = true;
							
							break;
						case "SetAlowedSender":
							// Removes "%20" entirely, so encoded spaces are deleted rather than
							// decoded. Other escapes stay encoded.
							_easyIoTService.SystemConfig.SmsGateway.AlowedSender = webContext.getUrlLevel(5).Replace("%20", "");
							_easyIoTService.SMSService.AlowedSender = _easyIoTService.SystemConfig.SmsGateway.AlowedSender;
							_easyIoTService.SaveSystemConfig();
							
							response = JsonHelper.GetSimpleResponse(_easyIoTService.SMSService.AlowedSender);
							
							webContext.Context.Response.ContentType = "application/json";
							webContext.Context.Response.ContentEncoding = Encoding.UTF8;
							WebUtility.WriteStringToContext(webContext.Context, response);
							
							retVal = true;
							break;
						case "GetDebugMode":
							response = JsonHelper.GetSimpleResponse((_easyIoTService.SystemConfig.SmsGateway.DebugMode ? "1" : "0"));
							
							webContext.Context.Response.ContentType = "application/json";
							webContext.Context.Response.ContentEncoding = Encoding.UTF8;
							WebUtility.WriteStringToContext(webContext.Context, response);
							
							retVal = true;
							break;
						case "SetDebugMode":
							// "1" turns debug mode on and any other value turns it off. The flag
							// is saved before it is copied to the running service.
							if (webContext.getUrlLevel(5) == "1")
							{
								_easyIoTService.SystemConfig.SmsGateway.DebugMode = true;
							}
							else
							{
								_easyIoTService.SystemConfig.SmsGateway.DebugMode = false;
							}
							
							_easyIoTService.SaveSystemConfig();
							_easyIoTService.SMSService.DebugMode = _easyIoTService.SystemConfig.SmsGateway.DebugMode;
							
							response = JsonHelper.GetSimpleResponse(_easyIoTService.SystemConfig.SmsGateway.DebugMode ? "1" : "0");
							
							webContext.Context.Response.ContentType = "application/json";
							webContext.Context.Response.ContentEncoding = Encoding.UTF8;
							WebUtility.WriteStringToContext(webContext.Context, response);
							
							retVal = true;
							break;
						case "List":
							
							response = JsonConvert.SerializeObject(_easyIoTService.SMSService.SMSShortcutCollection);
							
							webContext.Context.Response.ContentType = "application/json";
							webContext.Context.Response.ContentEncoding = Encoding.UTF8;
							WebUtility.WriteStringToContext(webContext.Context, response);
								
							retVal = true;
							
							break;
						case "Add":
							// The shortcut name comes from URL level 5 with "%20" turned into
							// spaces. The command text is the raw body. The body is read even when
							// the name is empty.
							string newShortcut = webContext.getUrlLevel(5).Replace("%20", " ");

							string inputCommandAdd = new StreamReader(webContext.Context.Request.InputStream).ReadToEnd();
							
							if(newShortcut != string.Empty)
							{
								
								SMSShortcut newSMSShortcut = new SMSShortcut();
								newSMSShortcut.Shortcut = newShortcut;
								newSMSShortcut.Command = inputCommandAdd;
								
								// A false from AddSMSShotcut returns "0" with status 500. The
								// config is saved only after a successful add.
								if(_easyIoTService.AddSMSShotcut(newSMSShortcut))
								{
									response = JsonHelper.GetSimpleResponse("1");
									_easyIoTService.SaveSystemConfig();
								}
								else
								{
									response = JsonHelper.GetSimpleResponse("0");
									webContext.Context.Response.StatusCode = 500;
								}
							}
							else
							{
								response = JsonHelper.GetSimpleResponse("0");
							}
							
							webContext.Context.Response.ContentType = "application/json";
							webContext.Context.Response.ContentEncoding = Encoding.UTF8;
							WebUtility.WriteStringToContext(webContext.Context, response);
							
							retVal = true;
						
							break;						

						case "Remove":
							string deleteShortcut = webContext.getUrlLevel(5).Replace("%20", " ");
							
							SMSShortcut deleteShortcutCommand = _easyIoTService.SMSService.SMSShortcutCollection.Find(
								delegate(SMSShortcut sc1){ return sc1.Shortcut == deleteShortcut; });
							
							if (deleteShortcutCommand != null)
							{
								_easyIoTService.SMSService.SMSShortcutCollection.Remove(deleteShortcutCommand);
								// Copies the service's collection reference back into the config
								// before saving, so the stored settings match the list the service
								// now uses.
								_easyIoTService.SystemConfig.SmsGateway.SMSShortcutCollection = _easyIoTService.SMSService.SMSShortcutCollection;
								response = JsonHelper.GetSimpleResponse("1");
								_easyIoTService.SaveSystemConfig();
							}
							else
							{
								response = JsonHelper.GetSimpleResponse("0");
							}
							
							webContext.Context.Response.ContentType = "application/json";
							webContext.Context.Response.ContentEncoding = Encoding.UTF8;
							WebUtility.WriteStringToContext(webContext.Context, response);
							
							retVal = true;							
														
							break;
						}
						break;
					//Configuration of web interface. Network connection and Users.
					case "Webinterface":
						// Role checks are made per command in this section. ChangePassword, LogOff
						// and IsAdmin skip the check and act on the current request's user.
						switch (webContext.getUrlLevel(4))
						{			
						case "GetHttpPort":
							//Check user role.
							if (_easyIoTService.IsAdmin(webContext) == false)
							{
								retVal = true;
								break;
							}
								response = JsonHelper.GetSimpleResponse(_easyIoTService.SystemConfig.WebInterface.HttpPort.ToString());
							
							webContext.Context.Response.ContentType = "application/json";
							webContext.Context.Response.ContentEncoding = Encoding.UTF8;
							WebUtility.WriteStringToContext(webContext.Context, response);
							
							retVal = true;
							
							break;
						case "SetHttpPort":
							//Check user role.
							if (_easyIoTService.IsAdmin(webContext) == false)
							{
								retVal = true;
								break;
							}
								// This variable is declared in the SetHttpPort section, but C#
								// switch sections share one scope, so SetSslPort reuses it. A
								// non-numeric value leaves the port unchanged, while the config is
								// still saved and the current port returned.
								int port;
								if (int.TryParse(webContext.getUrlLevel(5), out port))
								{
									_easyIoTService.SystemConfig.WebInterface.HttpPort = port;
								}
							
							_easyIoTService.SaveSystemConfig();
							
							response = JsonHelper.GetSimpleResponse(_easyIoTService.SystemConfig.WebInterface.HttpPort.ToString());

							webContext.Context.Response.ContentType = "application/json";
							webContext.Context.Response.ContentEncoding = Encoding.UTF8;
							WebUtility.WriteStringToContext(webContext.Context, response);
							
							retVal = true;
							
							break;
						case "GetSslPort":
							//Check user role.
							if (_easyIoTService.IsAdmin(webContext) == false)
							{
								retVal = true;
								break;
							}
							response = JsonHelper.GetSimpleResponse(_easyIoTService.SystemConfig.WebInterface.SslPort.ToString());
							
							webContext.Context.Response.ContentType = "application/json";
							webContext.Context.Response.ContentEncoding = Encoding.UTF8;
							WebUtility.WriteStringToContext(webContext.Context, response);
							
							retVal = true;
							
							break;
						case "SetSslPort":
							//Check user role.
							if (_easyIoTService.IsAdmin(webContext) == false)
							{
								retVal = true;
								break;
							}
							
							// Same parsing rule as SetHttpPort: the port changes only when URL
							// level 5 parses as an integer.
							if (int.TryParse(webContext.getUrlLevel(5), out port))
							{
								_easyIoTService.SystemConfig.WebInterface.SslPort = port;
							}
							
							_easyIoTService.SaveSystemConfig();
							
							response = JsonHelper.GetSimpleResponse(_easyIoTService.SystemConfig.WebInterface.SslPort.ToString());
							
							webContext.Context.Response.ContentType = "application/json";
							webContext.Context.Response.ContentEncoding = Encoding.UTF8;
							WebUtility.WriteStringToContext(webContext.Context, response);
							
							retVal = true;
							break;
						case "GetForceSsl":
							//Check user role.
							if (_easyIoTService.IsAdmin(webContext) == false)
							{
								retVal = true;
								break;
							}
							response = JsonHelper.GetSimpleResponse((_easyIoTService.SystemConfig.WebInterface.ForceSSL ? "1" : "0"));
							
							webContext.Context.Response.ContentType = "application/json";
							webContext.Context.Response.ContentEncoding = Encoding.UTF8;
							WebUtility.WriteStringToContext(webContext.Context, response);
							
							retVal = true;
							
							break;
						case "SetForceSsl":
							//Check user role.
							if (_easyIoTService.IsAdmin(webContext) == false)
							{
								retVal = true;
								break;
							}
							if (webContext.getUrlLevel(5) == "1") 
							{
								 _easyIoTService.SystemConfig.WebInterface.ForceSSL = true;
							}
							else
							{
								 _easyIoTService.SystemConfig.WebInterface.ForceSSL = false;
							}
							
							_easyIoTService.SaveSystemConfig();
							
							response = JsonHelper.GetSimpleResponse(_easyIoTService.SystemConfig.WebInterface.ForceSSL ? "1" : "0");
							
							webContext.Context.Response.ContentType = "application/json";
							webContext.Context.Response.ContentEncoding = Encoding.UTF8;
							WebUtility.WriteStringToContext(webContext.Context, response);
							
							retVal = true;
							break;
						case "UserList":
							//Check user role.
							if (_easyIoTService.IsAdmin(webContext) == false)
							{
								retVal = true;
								break;
							}
							// Lists only usernames, using the same "[" length check as the module
							// list to produce "[]" when there are no users.
							response = "[";
							
							foreach (WebServiceUser user in _easyIoTService.SystemConfig.WebInterface.Users)
							{
								response = response + "{\"Username\":\"" + user.Username + "\"},";
							}	
							
							if (response.Length > 1)
							{
								response = response.Substring(0, response.Length - 1) + "]";
							}
							else
							{
								response = response + "]";
							}
							
							webContext.Context.Response.ContentType = "application/json";
							webContext.Context.Response.ContentEncoding = Encoding.UTF8;
							WebUtility.WriteStringToContext(webContext.Context, response);
							
							retVal = true;
							break;
						case "AddUser":
							//Check user role.
							if (_easyIoTService.IsAdmin(webContext) == false)
							{
								retVal = true;
								break;
							}
							StreamReader addUserInputStream = new StreamReader(webContext.Context.Request.InputStream);
							// The body is the plain password. It is stored only as the output of
							// GenerateHashString.
							string newPassword = addUserInputStream.ReadToEnd();
							
							string newUser = webContext.getUrlLevel(5);
							
							WebServiceUser userFind = _easyIoTService.SystemConfig.WebInterface.Users.Find(
								delegate(WebServiceUser u) { return u.Username == newUser; });
							
							// A username that already exists returns "0" and nothing changes. New
							// users always get RoleId 2, which the IsAdmin command does not count
							// as admin.
							if (userFind == null)
							{
								response = JsonHelper.GetSimpleResponse("1");
								_easyIoTService.SystemConfig.WebInterface.Users.Add(new WebServiceUser()
								                                                    {Username= newUser, Password = WebUtility.GenerateHashString(newPassword), RoleId = 2 });
								_easyIoTService.SaveSystemConfig();
							}
							else
							{
								response = JsonHelper.GetSimpleResponse("0");
							}

							webContext.Context.Response.ContentType = "application/json";
							webContext.Context.Response.ContentEncoding = Encoding.UTF8;
							WebUtility.WriteStringToContext(webContext.Context, response);
							retVal = true;
							
							break;
						case "RemoveUser":
							//Check user role.
							if (_easyIoTService.IsAdmin(webContext) == false)
							{
								retVal = true;
								break;
							}
							string username = webContext.getUrlLevel(5);

							WebServiceUser existingUser = _easyIoTService.SystemConfig.WebInterface.Users.Find(
								delegate(WebServiceUser u) { return u.Username == username; });
							
							if (existingUser != null)
							{
								_easyIoTService.SystemConfig.WebInterface.Users.Remove(existingUser);
								_easyIoTService.SaveSystemConfig();
								
							}

							// Replies "1" whether or not the user existed.
							response = JsonHelper.GetSimpleResponse("1");

							webContext.Context.Response.ContentType = "application/json";
							webContext.Context.Response.ContentEncoding = Encoding.UTF8;
							WebUtility.WriteStringToContext(webContext.Context, response);
							retVal = true;
							
							break;
						case "ChangePassword":				
							StreamReader changePasswordInputStream = new StreamReader(webContext.Context.Request.InputStream);
							string changePassword = changePasswordInputStream.ReadToEnd();

							// Changes the password of the user attached to this request, not one
							// named in the URL. The stored hash is then saved.
							webContext.User.Password = WebUtility.GenerateHashString(changePassword);

							_easyIoTService.SaveSystemConfig();
						
							response = JsonHelper.GetSimpleResponse("1");
							
							webContext.Context.Response.ContentType = "application/json";
							webContext.Context.Response.ContentEncoding = Encoding.UTF8;
							WebUtility.WriteStringToContext(webContext.Context, response);
							retVal = true;

							break;
						case "LogOff":
							//Create response.
							webContext.Context.Response.StatusCode = 401;
							// A 401 status with a Basic challenge asks the client for Basic
							// credentials again. A JSON body is still written.
							webContext.Context.Response.AddHeader("WWW-Authenticate", "Basic");
							
							response = JsonHelper.GetSimpleResponse("1");
							
							webContext.Context.Response.ContentType = "application/json";
							webContext.Context.Response.ContentEncoding = Encoding.UTF8;
							WebUtility.WriteStringToContext(webContext.Context, response);
							
							retVal = true;
							
							break;

						case "IsAdmin" :
							// RoleId 1 is read as the admin role here.
							if(webContext.User.RoleId == 1)
							{
								response = JsonHelper.GetSimpleResponse("1");
							}
							else
							{
								response = JsonHelper.GetSimpleResponse("0");
							}

							webContext.Context.Response.ContentType = "application/json";
							webContext.Context.Response.ContentEncoding = Encoding.UTF8;
							WebUtility.WriteStringToContext(webContext.Context, response);
							retVal = true;

							break;
						default:
							break;
						}						
						break;
					//General configuration API for system settings and database administration.
					case "General":
						//Check user role.
						if (_easyIoTService.IsAdmin(webContext) == false)
						{
							// Every General command requires the admin role.
							retVal = true;
							break;
						}
						switch (webContext.getUrlLevel(4))
						{			
						case "SaveConfiguration":
							_easyIoTService.SaveConfig();
							
							response = JsonHelper.GetSimpleResponse("1");
							
							webContext.Context.Response.ContentType = "application/json";
							webContext.Context.Response.ContentEncoding = Encoding.UTF8;
							WebUtility.WriteStringToContext(webContext.Context, response);
							
							retVal = true;
							
							break;
						case "ShutdownServer":
							// Runs on a separate thread so the "1" reply below can be written
							// first. It waits 1 s before Program.ShutDown, then 0.5 s more before
							// Environment.Exit(0) ends the process.
							Thread shutdownServer = new Thread(() => {
								Thread.Sleep(1000);
								Program.ShutDown();
								Thread.Sleep(500);
								Environment.Exit(0);
							});
							shutdownServer.Start();
							
							response = JsonHelper.GetSimpleResponse("1");
							
							webContext.Context.Response.ContentType = "application/json";
							webContext.Context.Response.ContentEncoding = Encoding.UTF8;
							WebUtility.WriteStringToContext(webContext.Context, response);
							
							retVal = true;
							
							break;
						case "CleanDatabaseHistory":
							// History is cleared by calling DatabaseEngine.Create, and the reply
							// is "1".
							_easyIoTService.DatabaseEngine.Create();
							
							response = JsonHelper.GetSimpleResponse("1");
							
							webContext.Context.Response.ContentType = "application/json";
							webContext.Context.Response.ContentEncoding = Encoding.UTF8;
							WebUtility.WriteStringToContext(webContext.Context, response);
							
							retVal = true;								
							break;
						default:
							break;
						}						
							
						break;
					//Driver administration.
					case "Driver":
						//Check user role.
						if (_easyIoTService.IsAdmin(webContext) == false)
						{
							retVal = true;
							break;
						}
						// The driver name is URL level 4, the method name is level 5, and up to
						// three string arguments are levels 6 to 8.
						string driver = webContext.getUrlLevel(4);
						string command = webContext.getUrlLevel(5);
						string value1 = webContext.getUrlLevel(6);
						string value2 = webContext.getUrlLevel(7);
						string value3 = webContext.getUrlLevel(8);
			
						string inputCommand = new StreamReader(webContext.Context.Request.InputStream).ReadToEnd();
						// A non-empty body fills the first empty argument slot. For example,
						// .../Driver/X/SetValue/abc with body 42 gives value1 "abc" and value2
						// "42".
						if(inputCommand != string.Empty)
						{
							if(value1 == string.Empty)
							{
								value1 = inputCommand;
							}
							else if(value2 == string.Empty)
							{
								value2 = inputCommand;
							}
							else if(value3 == string.Empty)
							{
								value3 = inputCommand;
							}
						}

						// A null here, meaning no driver for that name, is only logged, and the
						// reply stays empty.
						DriverInterface driverInterface = _easyIoTService.GetDriver(driver);

							//Procced only if driver element reflect to domain.
							if(driverInterface != null)
							{
								//Procced request to driver.
								try
								{
									response = "";
								// The type is found by reflection as "{driver}Driver.{driver}" in
								// assembly "{driver}Driver". For example, driver Foo resolves
								// "FooDriver.Foo,FooDriver". A null type makes GetMethod throw,
								// which the catch below logs.
								System.Type type = System.Type.GetType(driver+"Driver."+driver+","+driver+"Driver");
									System.Reflection.MethodInfo method = type.GetMethod(command);
							
									if(method != null)
									{
										object returnValue;

										// The argument count is decided from value3 down to
										// value1. A value that is empty or starts with "?_" counts
										// as absent. Example: value1 "a", value2 "?_7", value3 ""
										// calls the method with the single argument "a".
										if(value3 != string.Empty && (value3.Length<2 || value3.Substring(0,2) != "?_"))
										{
											returnValue = method.Invoke(driverInterface, new object[] { value1, value2, value3 });
										}
										else if(value2 != string.Empty && (value2.Length<2 || value2.Substring(0,2) != "?_"))
										{
											returnValue = method.Invoke(driverInterface, new object[] { value1, value2 });
										}
										else if(value1 != string.Empty && (value1.Length<2 || value1.Substring(0,2) != "?_"))
										{
											returnValue = method.Invoke(driverInterface, new object[] { value1 });
										}
										else
										{
											returnValue = method.Invoke(driverInterface, new object[] { });
										}

										// The return value is cast to string, so a method
										// returning another type throws InvalidCastException into
										// the catch. A wrong argument count also throws there.
										response = JsonHelper.GetSimpleResponse((string)returnValue);
									}
									else
									{
										//Log error
										Logger.Instance.WriteToLog(new LogEntry()
										                           {Domain = driver, Level = Logger.LogLevel.Error, Description = "Error processig web command. Domain:"+driver+", command:"+command+", value:"+value1}); 
									}
								}
								catch (Exception e)
								{
									//Log error
									Logger.Instance.WriteToLog(new LogEntry()
									                           {Domain = driver, Level = Logger.LogLevel.Error, Description = "Error processig web command. Domain:"+driver+", command:"+command+", value:"+value1+e.Message}); 
								}
							}
							else
							{
								//Log error
								Logger.Instance.WriteToLog(new LogEntry()
								                           {Domain = driver, Level = Logger.LogLevel.Error, Description = "Error processig web command. Domain:"+driver+", command:"+command+", value:"+value1}); 
							}
							
							//Create Response. Match with smart home request.
							if(response != string.Empty)
							{
								// A reply is written only when the driver call produced text.
								// After any logged failure the response stays empty, nothing is
								// written, and retVal stays false.
								webContext.Context.Response.ContentType = "application/json";
								webContext.Context.Response.ContentEncoding = Encoding.UTF8;
								WebUtility.WriteStringToContext(webContext.Context, response);
								
								retVal = true;
							}
						break;
					default:
						break;
				}
			}
			catch(Exception e)
			{
				// Logs under a fixed domain. retVal keeps its value from before the throw, which
				// is false in every branch because each branch sets it only after writing its
				// reply.
				Logger.Instance.WriteToLog(new LogEntry()
				                           {Domain = "EasyIoTWebinterface", Level = Logger.LogLevel.Error, Description = "Error processig config web command."+e.Message});	
			}

            // Returns true when a handler wrote a reply or refused a request on role, and false
            // otherwise.
            return retVal;
        }
    }
}
