/*
 * Locates RAPID data on the controller for a named task. FindDataTypeDefinition first searches for
 * a symbol in the module named by the static _userModule field. If that search throws, it walks
 * the task's modules and keeps the name of the first one where the search succeeds, returning that
 * name or null. FindRapidData runs a block search and returns the first match as RapidData, or
 * null. Both methods fetch the task from DispenseSystem.Controller and dispose it in their finally
 * blocks.
 */
using System;
using ABB.Robotics.Controllers.RapidDomain;

namespace ABB.Robotics.Processes.Dispense
{
	public class SymbolSearch
	{
        /// <summary>
        /// This field is shared across calls. The fallback search overwrites it with each module it
        /// tries, so a later call starts with the last name stored, not DPUSER.
        /// </summary>
        private static string _userModule = "DPUSER";

        #region Constructors
		public SymbolSearch()
		{
		}
		#endregion Constructors

		#region Find
		/// <summary>
		/// Searches the provided data type on the controller and finds the module holding its definition
		/// </summary>
		/// <param name="selectedTask">The rapid task to search in.</param>
		/// <param name="rapidDataType">The rapid data type to search for.</param>
		/// <param name="symSearch">SymbolSearchMethod</param>
		/// <returns>The name of the module, or null if not found</returns>
		public static string FindDataTypeDefinition(string selectedTask, string rapidDataType, SymbolSearchMethod symSearch)
		{
			Task task = DispenseSystem.Controller.Rapid.GetTask(selectedTask);

			#region cleanup variables
			ABB.Robotics.Controllers.RapidDomain.Module[] modules = null;
			RapidSymbol[] rapidSymbols = null;
			int i;
			#endregion

            string searchStr;

            try
            {
                // Create a SymbolSearchProperties instance of Rapidsymbol
                // and set the properties
                RapidSymbolSearchProperties rapidSymbolSearchProperties = RapidSymbolSearchProperties.CreateDefault();
                rapidSymbolSearchProperties.SearchMethod = symSearch;
                SymbolTypes symType = 0;
				// The mask limits the search to variables and persistents, both read-write and
				// read-only, including disabled read-only variables.
				symType |= SymbolTypes.VariableReadWrite |
							SymbolTypes.VariableReadOnly |
							SymbolTypes.DisabledVariableReadOnly |
							SymbolTypes.PersistentReadWrite |
							SymbolTypes.PersistentReadOnly;
                rapidSymbolSearchProperties.SymbolType = symType;
                rapidSymbolSearchProperties.Recursive = true;
                rapidSymbolSearchProperties.GlobalRapidSymbol = true;
                rapidSymbolSearchProperties.LocalRapidSymbol = true;
                rapidSymbolSearchProperties.IsInUse = false;

                searchStr = rapidDataType;

				// try to search for RapidSymbol
                try
                {
					// The path has the form RAPID/task/module/name, for example
					// RAPID/T_ROB1/DPUSER/mydata for task T_ROB1.
					searchStr = string.Format("RAPID/{0}/{1}/{2}", selectedTask, _userModule, rapidDataType);
					rapidSymbols = task.SearchRapidSymbol(rapidSymbolSearchProperties, searchStr, string.Empty);

                }
				catch (GeneralException)
				{
					// if symbol not found in specifiec module, search from all

					modules = task.GetModules();
					if (modules != null)
					{
						for (i = 0; i < modules.Length; i++)
						{
							// Once a module has produced a result, the remaining modules are only
							// disposed, not searched, so _userModule keeps the name of the
							// matching module.
							if (rapidSymbols == null)
							{
								try
								{
									_userModule = modules[i].Name;
									searchStr = string.Format("RAPID/{0}/{1}/{2}", selectedTask, _userModule, rapidDataType);
									rapidSymbols = task.SearchRapidSymbol(rapidSymbolSearchProperties, searchStr, string.Empty);
								}
								catch (GeneralException e)
								{
									// A failure in the last module is rethrown and caught by the
									// outer handler, so the method returns null when no module
									// holds the symbol.
									if (i == modules.Length - 1)
									{
										throw e;
									}
								}
							}
							// Each module is disposed as the loop passes it, whether or not it was
							// searched.
							modules[i].Dispose();
							modules[i] = null;
						}
					}
                }
				// The returned value is whatever _userModule holds, which is the module tried
				// first when the direct search succeeded.
				return _userModule;

			}
			catch (GeneralException)
			{
                return null;
			}
			catch (Exception)
			{
				return null;
			}

			#region Cleanup
            finally
            {
                if (task != null)
                {
                    task.Dispose();
                }
                task = null;
                modules = null;
                // The found symbols only show that the search succeeded and are not returned, so
                // every one is disposed here.
                if (rapidSymbols != null)
                {
                    for (i = 0; i < rapidSymbols.Length; i++)
                    {
                        if (rapidSymbols[i] != null)
                        {
                            rapidSymbols[i].Dispose();
                            rapidSymbols[i] = null;
                        }
                    }
                    rapidSymbols = null;
                }
            }
			#endregion	
		}

        public static RapidData FindRapidData(string selectedTask, string rapidDataType, string searchString)
        {
			Task task = DispenseSystem.Controller.Rapid.GetTask(selectedTask);

            try
            {
                // Create a SymbolSearchProperties instance of Rapidsymbol
                // and set the properties
                RapidSymbolSearchProperties rapidSymbolSearchProperties = RapidSymbolSearchProperties.CreateDefault();
                SymbolTypes symType = SymbolTypes.VariableReadWrite | SymbolTypes.VariableReadOnly |
                SymbolTypes.DisabledVariableReadOnly | SymbolTypes.PersistentReadWrite |
                SymbolTypes.PersistentReadOnly;

                rapidSymbolSearchProperties.SymbolType = symType;
                rapidSymbolSearchProperties.SearchMethod = SymbolSearchMethod.Block;
                rapidSymbolSearchProperties.Recursive = true;

                RapidSymbol[] sym;
                
                try
                {
                    // The first search uses rapidDataType as the data type and searchString as the
                    // name pattern. If it throws for any reason, the search is repeated with no
                    // data type.
                    sym = task.SearchRapidSymbol(rapidSymbolSearchProperties, rapidDataType, searchString);
                }
                catch
                {
                    sym = task.SearchRapidSymbol(rapidSymbolSearchProperties, string.Empty, searchString);
                }
                
                // An empty result throws IndexOutOfRangeException, and a symbol that is not data
                // throws InvalidCastException; both reach the catch blocks below and give null.
                return (RapidData)sym[0];

            }
            catch (GeneralException)
            {
                return null;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                if (task != null)
                {
                    task.Dispose();
                }
                task = null;
            }
        }
		#endregion Find
    }
}
