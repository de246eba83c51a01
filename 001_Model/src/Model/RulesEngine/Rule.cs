/*
 * A rule tests one condition against a print job's variables, and its three settings serialize as
 * XML attributes. Test logs the outcome of TestNoLog. TestNoLog either evaluates Value as a
 * VBScript or PowerShell expression, or fetches the named variable from the Context and compares
 * it with Value using the chosen condition. GetVariableType decides which conditions make sense
 * for a variable and how ToString formats the rule.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Serialization;
using Model.ActiveScripting;
using Model.Actions.Script;
using Model.Actions.Support;
using Model.Logging;

namespace Model.RulesEngine {
	public class Rule {
		/// <summary>
		/// Each member's name is passed to Context.GetValue as the lookup key and is written by
		/// XmlSerializer as the attribute text. Renaming a member therefore changes both the lookup
		/// and the saved XML.
		/// </summary>
		public enum VariableNames {
			DocumentName,
			PrinterName,
			UserName,
			Copies,
			TotalPages,
			Size,
			Priority,
			PaperSource,
			PaperSize,
			PaperWidth,
			PaperLength,
			Orientation,
			Duplex,
			DriverName,
			LastPrinter,
			MachineName,
			NotifyName,
			DataType,
			Color,
			PortName,
			VBScript,
			PowerShell
		}

		public enum VariableTypes {
			String, Number, Boolean
		}

		public enum Conditions {
			StartsWith,
			EndsWith,
			Contains,
			DoesNotContain,
			Equals,
			DoesNotEqual,
			GreaterThan,
			GreaterThanOrEqual,
			LessThan,
			LessThanOrEqual,
			IsTrue,
			IsFalse
		}

		/// <summary>
		/// VariableName picks the job variable. Value is the comparison operand, or the script text
		/// for VBScript and PowerShell. Condition picks the test.
		/// </summary>
		[XmlAttribute]
		public VariableNames VariableName;
		[XmlAttribute]
		public string Value;
		[XmlAttribute]
		public Conditions Condition;

		/// <summary>
		/// Every member of VariableNames has a case here. An undefined value, such as an
		/// out-of-range integer cast to the enum, throws.
		/// </summary>
		public static VariableTypes GetVariableType(VariableNames name) {
			switch(name) {
				case VariableNames.DocumentName:
					return VariableTypes.String;
				case VariableNames.PrinterName:
					return VariableTypes.String;
				case VariableNames.UserName:
					return VariableTypes.String;
				case VariableNames.Copies:
					return VariableTypes.Number;
				case VariableNames.TotalPages:
					return VariableTypes.Number;
				case VariableNames.Size:
					return VariableTypes.Number;
				case VariableNames.Priority:
					return VariableTypes.Number;
				case VariableNames.PaperSource:
					return VariableTypes.Number;
				case VariableNames.PaperSize:
					return VariableTypes.Number;
				case VariableNames.PaperWidth:
					return VariableTypes.Number;
				case VariableNames.PaperLength:
					return VariableTypes.Number;
				case VariableNames.Orientation:
					return VariableTypes.Number;
				case VariableNames.Duplex:
					return VariableTypes.Number;
				case VariableNames.DriverName:
					return VariableTypes.String;
				case VariableNames.LastPrinter:
					return VariableTypes.String;
				case VariableNames.MachineName:
					return VariableTypes.String;
				case VariableNames.NotifyName:
					return VariableTypes.String;
				case VariableNames.DataType:
					return VariableTypes.String;
				case VariableNames.Color:
					return VariableTypes.Boolean;
				case VariableNames.PortName:
					return VariableTypes.String;
				case VariableNames.VBScript:
					return VariableTypes.Boolean;
				case VariableNames.PowerShell:
					return VariableTypes.Boolean;
				default:
					throw new ArgumentOutOfRangeException("name", name, null);
			}
		}


		/// <summary>
		/// The outcome is computed once and only then logged, so any exception from TestNoLog
		/// propagates without a trace entry.
		/// </summary>
		public bool Test(Context context) {
			bool result = TestNoLog(context);
			if(result)
				Logger.LogTrace("Rule " + ToString() + " succeeded", context);
			else
				Logger.LogTrace("Rule " + ToString() + " failed", context);

			return result;
		}

		/// <summary>
		/// Mismatched types throw ApplicationException rather than returning false. This covers a
		/// string condition on a number, a non-integer Value on a numeric test, and IsTrue on a
		/// non-boolean.
		/// </summary>
		bool TestNoLog(Context context) {
			// IsFalse inverts the script result, and any other condition uses it as is. For
			// example, a script returning true under IsFalse gives true == false, which is false.
			if(VariableName == VariableNames.VBScript)
				return TestVBScript(context, Value) == (Condition != Conditions.IsFalse);

			if(VariableName == VariableNames.PowerShell)
				return TestPowerShell(context, Value);

			// The variable's runtime type drives the checks below. The null check must come first
			// because IsNumericType and IsBooleanType call GetType on the value.
			dynamic value = context.GetValue(VariableName.ToString());
			if(value == null)
				throw new ApplicationException(string.Format("Missing variable {0} in Rule.", VariableName));

			switch(Condition) {
				// All string conditions compare case-insensitively under the current culture. For
				// example, "Report.PDF" EndsWith ".pdf" is true.
				case Conditions.StartsWith:
					if(value is string)
						return value.StartsWith(Value, StringComparison.CurrentCultureIgnoreCase);
					throw new ApplicationException("Starts with rule requires a string variable.");

				case Conditions.EndsWith:
					if(value is string)
						return value.EndsWith(Value, StringComparison.CurrentCultureIgnoreCase);
					throw new ApplicationException("Ends with rule requires a string variable.");

				case Conditions.Contains:
					if(value is string)
						return value.IndexOf(Value, StringComparison.CurrentCultureIgnoreCase) >= 0;
					throw new ApplicationException("Contains rule requires a string variable.");

				case Conditions.DoesNotContain:
					if(value is string)
						return value.IndexOf(Value, StringComparison.CurrentCultureIgnoreCase) == -1;
					throw new ApplicationException("Does not contain rule requires a string variable.");

				case Conditions.Equals:
					if(value is string)
						return value.Equals(Value, StringComparison.CurrentCultureIgnoreCase);
					// For numbers, Value must parse as a whole long, so "2.5" throws. The
					// comparison itself is bound at runtime between the variable's numeric type
					// and long.
					if(IsNumericType(value)) {
						long l;
						if(long.TryParse(Value, out l))
							return value == l;
						throw new ApplicationException("Greater than rule requires a number type for comparison");
					}
					throw new ApplicationException("Equals requires string or boolean variables");

				case Conditions.DoesNotEqual:
					if(value is string)
						return !value.Equals(Value, StringComparison.CurrentCultureIgnoreCase);
					if(IsNumericType(value)) {
						long l;
						if(long.TryParse(Value, out l))
							return value != l;
						throw new ApplicationException("Greater than rule requires a number type for comparison");
					}
					throw new ApplicationException("Equals requires string or boolean variables");

				// For example, Copies = 3 with Value "2" gives 3 > 2, which is true. Value "abc"
				// throws instead of failing the rule.
				case Conditions.GreaterThan:
					if(!IsNumericType(value)) {
						throw new ApplicationException("Greater than rule requires a numeric variable.");
					}
					long greater;
					if(!long.TryParse(Value, out greater)) {
						throw new ApplicationException("Greater than rule requires a number type for comparison");
					}
					return value > greater;

				case Conditions.GreaterThanOrEqual:
					if(!IsNumericType(value)) {
						throw new ApplicationException("Greater than or equal rule requires a numeric variable.");
					}
					long greaterEqual;
					if(!long.TryParse(Value, out greaterEqual)) {
						throw new ApplicationException("Greater than or equal rule requires a number type for comparison");
					}
					return value >= greaterEqual;

				case Conditions.LessThan:
					if(!IsNumericType(value)) {
						throw new ApplicationException("Less than rule requires a numeric variable.");
					}
					long less;
					if(!long.TryParse(Value, out less)) {
						throw new ApplicationException("Less than rule requires a number type for comparison");
					}
					return value < less;

				case Conditions.LessThanOrEqual:
					if(!IsNumericType(value)) {
						throw new ApplicationException("Less than rule requires a numeric variable.");
					}
					long lessEqual;
					if(!long.TryParse(Value, out lessEqual)) {
						throw new ApplicationException("Less than rule requires a number type for comparison");
					}
					return value <= lessEqual;

				case Conditions.IsTrue:
					if(!IsBooleanType(value))
						throw new ApplicationException("Is true requires a boolean type.");
					// The value is returned through dynamic, so the boolean check above is what
					// guarantees a valid bool result.
					return value;

				case Conditions.IsFalse:
					if(!IsBooleanType(value))
						throw new ApplicationException("Is false requires a boolean type.");
					return !value;

				default:
					throw new ApplicationException("Unrecognised rule");
			}
		}

		/// <summary>
		/// The job's data is exposed to the script as the global object JobInfo. The script engine
		/// is disposed when the evaluation finishes, even on failure.
		/// </summary>
		bool TestVBScript(Context context, string expression) {
			using(ActiveScript script = new ActiveScript("VBScript")) {
				JobInfo jobInfo = new JobInfo(context);
				script.AddNamedGlobalItem("JobInfo", jobInfo);
				dynamic result = script.Evaluate(expression);
				if(result is bool)
					return result;
				// A 16-bit integer result is accepted as a boolean, with zero meaning false. For
				// example, -1 counts as true.
				if(result is short)
					return result != 0;

				throw new ApplicationException("Expression does not evaluate to boolean value: " + expression);
			}
		}

		/// <summary>
		/// Only IsTrue and IsFalse are valid here; any other condition throws after the script has
		/// already run.
		/// </summary>
		bool TestPowerShell(Context context, string expression) {
			Collection<System.Management.Automation.PSObject> results = PowerShellExecutor.RunPowerShell(context, expression);
			// Zero results or several outputs, for example a script that writes extra objects,
			// both count as an error.
			if(results.Count != 1)
				throw new ApplicationException("PowerShell rules should return a single boolean result.");

			System.Management.Automation.PSObject item = results[0];
			// The check uses the PSObject's type names rather than the base object. This
			// guarantees the cast to bool below succeeds.
			if(item.TypeNames.All(tn => tn != "System.Boolean"))
				throw new ApplicationException("PowerShell rules should return a boolean result.");

			bool result = (bool) item.BaseObject;
			switch(Condition) {
				case Conditions.IsTrue:
					return result;

				case Conditions.IsFalse:
					return !result;

				default:
					throw new ArgumentOutOfRangeException("TestPowerShell" + Condition.ToString());
			}
		}

		/// <summary>
		/// The check is based on the runtime type code. Floating-point and decimal values count as
		/// numeric even though the numeric conditions parse Value only as a long. Char and Boolean
		/// are not numeric.
		/// </summary>
		public bool IsNumericType(dynamic o) {
			switch(Type.GetTypeCode(o.GetType())) {
				case TypeCode.Byte:
				case TypeCode.SByte:
				case TypeCode.UInt16:
				case TypeCode.UInt32:
				case TypeCode.UInt64:
				case TypeCode.Int16:
				case TypeCode.Int32:
				case TypeCode.Int64:
				case TypeCode.Decimal:
				case TypeCode.Double:
				case TypeCode.Single:
					return true;
				default:
					return false;
			}
		}

		public bool IsBooleanType(dynamic o) {
			return Type.GetTypeCode(o.GetType()) == TypeCode.Boolean;
		}

		/// <summary>
		/// Used in the trace messages written by Test.
		/// </summary>
		public override string ToString() {
			if(VariableName == VariableNames.VBScript)
				return string.Format("VBScript: \"{0}\" {1}", Value, Condition);

			// String and numeric rules print the operand, as in "Copies GreaterThan 2". Boolean
			// variables, including PowerShell, print only the name and condition, as in
			// "PowerShell IsTrue", so the script text is omitted.
			switch(GetVariableType(VariableName)) {
				case VariableTypes.String:
				case VariableTypes.Number:
					return string.Format("{0} {1} {2}", VariableName, Condition, Value);

				case VariableTypes.Boolean:
					return string.Format("{0} {1}", VariableName, Condition);
			}
			return "Unknown rule";
		}
	}
}
