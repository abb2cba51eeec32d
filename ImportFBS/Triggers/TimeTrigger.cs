/*
 * Turns a scheduled-time trigger from XML into a plug-in whose name is the schedule kind and whose
 * properties describe that schedule. The constructor first loads the trigger's source settings
 * into fBSProperties, then reads the numeric Frequency code to pick one of five kinds, and calls
 * the matching builder. Every helper reads fBSProperties, so it must be filled before any of them
 * runs. Codes and enumerated values arrive as numeric text and are mapped to the names the plug-in
 * expects.
 */
using System;
using Continua;
using Continua.Plugins.DTO;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;

namespace ImportFBS.Triggers
{
	class TimeTrigger : Trigger
	{
		/// <summary>
		/// These texts serve both as the plug-in name and as the switch labels in the constructor.
		/// </summary>
		private const string DAILY = "Daily";
		private const string MONTHLY = "Monthly";
		private const string ONCEOFF = "Once Off";
		private const string WEEKLY = "Weekly";
		private const string PERIODIC = "Periodic";

		public TimeTrigger(XPathNavigator xml)
			: base(xml)
		{
			PlugIn = new PlugInDTO();
			fBSProperties = GetTriggerPropertiesFromXml(xml);

			PlugIn.Name = GetTimeFrequency();

			// An unknown or missing Frequency gives an empty name, matches no case, and leaves
			// Properties unassigned.
			switch (PlugIn.Name)
			{
				case DAILY:
					PlugIn.Properties = GetDailyProperties();
					break;
				case WEEKLY:
					PlugIn.Properties = GetWeeklyProperties();
					break;
				case MONTHLY:
					PlugIn.Properties = GetMonthlyProperties();
					break;
				case ONCEOFF:
					PlugIn.Properties = GetOnceOffProperties();
					break;
				case PERIODIC:
					PlugIn.Properties = GetPeriodicProperties();
					break;
			}
		}

		private List<PlugInPropertyDTO> GetDailyProperties()
		{
			var props = new List<PlugInPropertyDTO>();
			props.Add(GetStartDateTime("Time", "{0:HH:mm:ss}"));
			var daily = GetDailySchedule();
			props.Add(daily);
			// A missing StartDateTime or DailySchedule puts a null entry in the list. The interval
			// property is added only for the "EverySoManyDays" schedule.
			if (daily != null && daily.Value == "EverySoManyDays")
			{
				props.Add(GetfBSProperty("DailyFrequency", "RepeatInterval"));
			}
		
			return props;
		}


		private List<PlugInPropertyDTO> GetWeeklyProperties()
		{
			// StartsOn is always Sunday, whatever the source data says.
			return new List<PlugInPropertyDTO>
			{
				//start time
				GetStartDateTime("Time", "{0:HH:mm:ss}")  ,

				//recur every
				GetfBSProperty("WeeklyFrequency", "RunEvery") ,              

				//days
				GetSelectedDays(),          

				new PlugInPropertyDTO("StartsOn", "Sunday")		                     
			};
		}

		private List<PlugInPropertyDTO> GetMonthlyProperties()
		{
			var props = new List<PlugInPropertyDTO>
			{
				//start time
				GetStartDateTime("Time", "{0:HH:mm:ss}"),

				
			};

			//days
			props.AddRange(GetMonthlyInterval());
			return props;
		}

		private List<PlugInPropertyDTO> GetOnceOffProperties()
		{
			return new List<PlugInPropertyDTO>
			{
				//start time
				GetStartDateTime("DateTime", "{0:G}")
			};
		}

		private List<PlugInPropertyDTO> GetPeriodicProperties()
		{
			var props = new List<PlugInPropertyDTO>();
			var interval = GetPeriodicInterval();
		
			if (interval != null)
			{
				props.Add(interval);
			}
			return props;
		}
		
		private PlugInPropertyDTO GetPeriodicInterval()
		{
			// Both keys must be present, and the unit code becomes a second line; value "15" with
			// code "0" gives "15\nMinutes". Any other unit code yields null, so no Interval
			// property is written.
			if (fBSProperties != null && fBSProperties.ContainsKey("IntervalSchedule") && fBSProperties.ContainsKey("IntervalScheduleValue"))
			{
				var value = fBSProperties["IntervalScheduleValue"];
				switch (fBSProperties["IntervalSchedule"])
				{
					case "0":
						value += "\nMinutes";
						break;

					case "1":
						value += "\nHours";
						break;

					case "2":
						value += "\nDays";
						break;

					default:
						return null;
				}
				return new PlugInPropertyDTO("Interval", value);
			}
			return null;
		}



		private string GetTimeFrequency()
		{

			if (fBSProperties != null && fBSProperties.ContainsKey("Frequency"))
			{
				switch (fBSProperties["Frequency"])
				{
					case "0":
						return DAILY;

					case "1":
						return WEEKLY;

					case "2":
						return MONTHLY;

					case "3":
						return ONCEOFF;

					case "4":
						return PERIODIC;

					default:
						return "";
				}
			}
			return "";
		}

		private PlugInPropertyDTO GetStartDateTime(string pluginPropertyName = "Time", string formatString = "{0:HH:mm:ss}")
		{
			if (fBSProperties != null && fBSProperties.ContainsKey("StartDateTime"))
			{
				// Local mode converts the parsed value to local time before formatting, and text
				// that is not a valid XML date-time makes XmlConvert throw. The default format
				// gives 24-hour time, so 2:05 pm becomes "14:05:00".
				var dateTime = XmlConvert.ToDateTime(fBSProperties["StartDateTime"], XmlDateTimeSerializationMode.Local);
				var value = string.Format(formatString, dateTime);
				return new PlugInPropertyDTO(pluginPropertyName, value);
			}
			return null;
		}

		private PlugInPropertyDTO GetSelectedDays()
		{
			if (fBSProperties != null)
			{
				var days = new[] { "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday" };
				var value = "";
				foreach (var day in days)
				{
					// Only the exact text "true" selects a day. Days are listed Sunday first, each
					// followed by a newline, so Monday and Friday give "Monday\nFriday\n", and no
					// selected day gives "".
					if (fBSProperties.ContainsKey(string.Format("RunOn{0}", day)) && fBSProperties[string.Format("RunOn{0}", day)] == "true")
					{
						value += string.Format("{0}\n", day);
					}
				}

				return new PlugInPropertyDTO("Day", value);
			}
			return null;
		}

		private PlugInPropertyDTO GetDailySchedule()
		{
			if (fBSProperties != null && fBSProperties.ContainsKey("DailySchedule"))
			{
				switch (fBSProperties["DailySchedule"])
				{
					case "0":
						return new PlugInPropertyDTO("Repeat", "EveryDay");

					case "1":
						return new PlugInPropertyDTO("Repeat", "WeekDaysOnly");

					case "2":
						return new PlugInPropertyDTO("Repeat", "EverySoManyDays");

					
				}
			}
			return null;
		}

		private List<PlugInPropertyDTO> GetMonthlyInterval()
		{
			var props = new List<PlugInPropertyDTO>();
			
			if (fBSProperties != null && fBSProperties.ContainsKey("UseMonth_DayOf"))
			{
				if (fBSProperties["UseMonth_DayOf"] == "true")
				{
					// Day-of-week mode needs UseMonth_DayOf to be exactly "true". Any other value
					// tries day-number mode instead, and a missing key returns an empty list.
					if (fBSProperties.ContainsKey("WeekNumber"))
					{
						var value = "OnTheFirst";
						// WeekNumber 1 to 4 or -1 picks the ordinal, and any other value keeps
						// "OnTheFirst".
						switch (fBSProperties["WeekNumber"])
						{
							case "1":
								value = "OnTheFirst";
								break;

							case "2":
								value = "OnTheSecond";
								break;

							case "3":
								value = "OnTheThird";
								break;

							case "4":
								value = "OnTheFourth";
								break;

							case "-1":
								value = "OnTheLast";
								break;
						}

						props.Add(new PlugInPropertyDTO("Repeat", value));
					}

					int dayOfMonth;
					// Month_DayOf is treated as a weekday index, so WeekNumber "-1" with
					// Month_DayOf "5" gives Repeat "OnTheLast" and Day "Friday". Non-numeric text
					// adds no Day property.
					if (fBSProperties.ContainsKey("Month_DayOf") && int.TryParse(fBSProperties["Month_DayOf"], out dayOfMonth))
					{
						props.Add(new PlugInPropertyDTO("Day", GetDayOfWeek(dayOfMonth)));
					}
				}
				else if (fBSProperties.ContainsKey("DayOfMonth"))
				{
					props.Add(new PlugInPropertyDTO("Repeat", "OnDayNumber"));
					// The day number is copied as text, with no range check.
					props.Add(new PlugInPropertyDTO("DayNumber", fBSProperties["DayOfMonth"]));
				}
			}
			return props;
		}

		/// <summary>
		/// Indexes run from 0 = Sunday to 6 = Saturday, and anything outside that range, such as 9,
		/// falls back to Sunday.
		/// </summary>
		private static string GetDayOfWeek(int day)
		{
			switch (day)
			{
				case 0:
					return "Sunday";

				case 1:
					return "Monday";

				case 2:
					return "Tuesday";

				case 3:
					return "Wednesday";

				case 4:
					return "Thursday";

				case 5:
					return "Friday";

				case 6:
					return "Saturday";
			}
			return "Sunday";
		}
	}
}
