/*
 * Evaluates a small XPath-like language over trees of IXPathSelectable nodes. SelectNodes splits
 * the path on '|', and SelectNodesSinglePredicate handles one step at a time. A leading '/' or
 * '//' picks the children or descendants; with no slash, GetAllNodes is used. The step's name and
 * bracketed predicate filter those candidates, and the rest of the path recurses through
 * SelectNodes from each match. Predicates flow through MatchesPredicate, EvaluatePredicate and
 * EvaluateSinglePredicateValue, which yield literals, attribute values, tag tests, numbers or
 * starts-with results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using Dorvara.Annotations;
using Dorvara.Modeling;
using Dorvara.Utilities;

namespace Dorvara.Modeling.XPath {
	public static class XPathSelectableExtensions {

		#region Hierarchy

		// ^(/{1,2})?(.*)$
		static readonly Regex HierarchyPattern = new Regex(@"^(/{1,2})?(.*)$", RegexOptions.Compiled);

		/// <summary>
		/// Returns the first node whose XPathName equals name (ordinal comparison), or default(T)
		/// when none does.
		/// </summary>
		public static T GetByName<T>([NotNull] this T[] nodes, string name) where T : IXPathNode {
			if (nodes == null) throw new ArgumentNullException("nodes");
			return nodes.FirstOrDefault(node => node.XPathName == name);
		}

		/// <summary>
		/// Each node's children are listed together before its subtree is expanded, so root→[A,B],
		/// A→[A1], B→[B1] gives A, B, A1, B1.
		/// </summary>
		[NotNull] // for safety
		public static IXPathSelectable[] GetDescendants([NotNull] this IXPathSelectable selectable) {
			if (selectable == null) throw new ArgumentNullException("selectable");

			var destination = new List<IXPathSelectable>();
			CollectDescendants(selectable, destination);
			var result = destination.ToArray();
			if (result == null) throw new SystemException("GetDescendants returned null value");
			return result;
		}

		/// <summary>
		/// Null children are kept in the list but not descended into.
		/// </summary>
		static void CollectDescendants(
			[NotNull] IXPathSelectable parent, [NotNull] List<IXPathSelectable> destination
		) {
			if (parent == null) throw new ArgumentNullException("parent");

			IXPathSelectable[] children = parent.GetChildren();
			if (children != null) {
				destination.AddRange(children);
				foreach (IXPathSelectable child in children) {
					if (child != null) {
						CollectDescendants(child, destination);
					}
				}
			}
		}

		#endregion

		/// <summary>
		/// A null or empty path selects selectable itself. The '|' alternatives run against the
		/// same node and are concatenated in order, so a node matched twice appears twice.
		/// </summary>
		[NotNull] // for safety
		public static IXPathSelectable[] SelectNodes([NotNull] this IXPathSelectable selectable, string path) {
			if (selectable == null) throw new ArgumentNullException("selectable");

			IXPathSelectable[] result;
			if (string.IsNullOrEmpty(path)) {
				result = new[] { selectable };
			} else {
				List<IXPathSelectable> allResults = new List<IXPathSelectable>();

				string[] paths = path.Split('|');
				for (int index = 0; index < paths.Length; index++) {
					string xpath = paths[index];
					IEnumerable<IXPathSelectable> results = SelectNodesSinglePredicate(selectable, xpath);
					if (results != null) {
						allResults.AddRange(results);
					}
				}

				result = allResults.ToArray();
			}
			if (result == null) throw new SystemException("SelectNodes returned null value");
			return result;
		}

		static readonly Regex NodePattern = new Regex(@"^([^/]+)(.*)$", RegexOptions.Compiled);
		static readonly Regex PredicatePattern = new Regex(@"^([^\[]+)\[?([^\]]+)?\]?$", RegexOptions.Compiled);

		static IEnumerable<IXPathSelectable> SelectNodesSinglePredicate(
			[NotNull] IXPathSelectable xpathSelectable, [NotNull] string xpath
		) {
			if (xpath == null) throw new ArgumentNullException("xpath");
			if (xpathSelectable == null) throw new ArgumentNullException("xpathSelectable");

			Match hierarchyMatch = HierarchyPattern.Match(xpath);
			if (hierarchyMatch.Success) {
				IXPathSelectable[] children = null;
				string hierarchy = hierarchyMatch.Groups[1].Value;
				if (string.IsNullOrEmpty(hierarchy)) {
					children = xpathSelectable.GetAllNodes();
				} else {
					switch (hierarchy) {
						case "/": // child
							children = xpathSelectable.GetChildren();
							break;
						case "//": // Descendant
							children = GetDescendants(xpathSelectable);
							break;
					}
				}

				string remainingPath = hierarchyMatch.Groups[2].Value;
				if (string.IsNullOrEmpty(remainingPath)) {
					return new[] { xpathSelectable };
				} else if (children != null && children.Length > 0) {
					// With no candidates the method falls through to return null, which
					// SelectNodes skips.
					Match nodeMatch = NodePattern.Match(hierarchyMatch.Groups[2].Value);
					if (nodeMatch.Success) {
						Match predicateMatch = PredicatePattern.Match(nodeMatch.Groups[1].Value);
						if (predicateMatch.Success) {
							// Matches path into this node
							string elementName = predicateMatch.Groups[1].Value;
							string predicate = predicateMatch.Groups[2].Value;
							
							// A name of '*' accepts any candidate, and a step without brackets
							// skips predicate evaluation.
							var matches =
								from candidate in children
								where
									// Name of child equals requested element name or we accept all names
									(elementName == "*" || candidate.XPathName == elementName)
									&&
									(
                                        // Always match when there is no attribute or predicate
                                        string.IsNullOrEmpty(predicate) ||
										// Evaluate predicate
										MatchesPredicate(candidate, predicate)
									)
								select candidate;
							var matchList = matches.ToList();

							if (string.IsNullOrEmpty(nodeMatch.Groups[2].Value)) {
								return matchList.ToArray();
							}
							
							var destination = new List<IXPathSelectable>();
							foreach (var child in matchList) {
								if (child != null) {
									// Each match becomes the context for the remaining steps, e.g.
									// "/a/b" finds children named a, then runs "/b" from each.
									destination.AddRange(SelectNodes(child, nodeMatch.Groups[2].Value));
								}
							}
							return destination.ToArray();
						}
					} else {
						// Reached when the step after the slashes starts with another '/', as in
						// "///a", because NodePattern needs a non-slash first character.
						throw new ArgumentException("Invalid XPath expression: " + hierarchyMatch.Groups[2]);
					}
				}
			} else {
				throw new ArgumentException("Invalid XPath expression: " + xpath);
			}
			return null;
		}

		/// <summary>
		/// The capture group keeps each and/or in the split result, so clauses sit at even indexes
		/// and operators at odd ones.
		/// </summary>
		static readonly Regex SplitBinaryOperatorsPattern = new Regex(
			@"[ \t]+(and|or)[ \t]+", RegexOptions.Compiled
		);

		// ^([\w-]+)\((.*)\)$
		static readonly Regex PredicateFunctionPattern = new Regex(
			@"^([\w-]+)\((.*)\)$", RegexOptions.Compiled
		);

		// ^(.*?)([=<>]{1,2})(.*)$
		static readonly Regex PredicateOperatorPattern = new Regex(
			@"^(.*?)([=<>]{1,2})(.*)$", RegexOptions.Compiled
		);
		
		static bool MatchesPredicate(
			[NotNull] this IXPathSelectable xpathSelectable, [NotNull] string predicate
		) {
			if (predicate == null) throw new ArgumentNullException("predicate");
			if (xpathSelectable == null) throw new ArgumentNullException("xpathSelectable");

			// Evaluate boolean expression, with precedence:
			//   1. and
			//   2. or
			// That is: (true and false or true) = true
			string[] clauses = SplitBinaryOperatorsPattern.Split(predicate);

			// previousResult holds the current and-group's value. In "A and B or C" with A false,
			// B is skipped, 'or' resets the value to true, and C decides.
			bool previousResult = true;
			for (int index = 0; index < clauses.Length; index++) {
				if (index % 2 == 1) {
					if (clauses[index] == "or") {
						if (previousResult) {
							// true or _ = true
							return true;
						}
						previousResult = true;
					}
				} else if (previousResult) {
					// false and _ = false, so the clause is only evaluated while its group holds
					object result = EvaluatePredicate(xpathSelectable, clauses[index]);
					// Non-boolean values count as true when non-null, so a bare "@name" holds when
					// the attribute exists with a non-null value.
					previousResult = result is bool ? (bool)result : result != null;
				}
			}
			return previousResult;
		}

		/// <summary>
		/// Only starts-with is recognised; it compares ordinally and yields false when either
		/// argument is not a string.
		/// </summary>
		static object EvaluateFunction(string functionName, [NotNull] IList<object> arguments) {
			if (arguments == null) throw new ArgumentNullException("arguments");

			switch (functionName) {
				case "starts-with": {
						if (arguments.Count != 2) {
							throw new ArgumentException(
								"Predicate function '" + functionName + "' takes 2 arguments"
							);
						}

						return
							arguments[0] is string &&
							arguments[1] is string &&
							((string)arguments[0]).StartsWith((string)arguments[1], StringComparison.Ordinal);
					}
				default:
					throw new NotSupportedException(
						"Predicate function '" + functionName + "' isn't supported"
					);
			}
		}

		static object EvaluatePredicate(
			[NotNull] this IXPathSelectable xpathSelectable, [NotNull] string predicate
		) {
			if (predicate == null) throw new ArgumentNullException("predicate");
			if (xpathSelectable == null) throw new ArgumentNullException("xpathSelectable");
			Contract.CheckArgument(predicate.Length > 0, "predicate");
			
			// The lazy left group splits at the first operator, so "@id = 5" gives "@id", "=" and
			// "5".
			Match operatorMatch = PredicateOperatorPattern.Match(predicate);
			if (!operatorMatch.Success) {
                // Predicate didn't match operator pattern
				return EvaluateSinglePredicateValue(xpathSelectable, predicate);
			} else if (
                !string.IsNullOrEmpty(operatorMatch.Groups[1].Value) &&
                !string.IsNullOrEmpty(operatorMatch.Groups[3].Value)
            ) {
                // Evaluate left and right of operator
				object value1 = EvaluatePredicate(xpathSelectable, operatorMatch.Groups[1].Value.Trim());
				object value2 = EvaluatePredicate(xpathSelectable, operatorMatch.Groups[3].Value.Trim());
				// Both orders are applied so that whichever side is a string is converted toward
				// the other's numeric type; an attribute value "5" then equals the literal 5.
				TryMakeSameType(ref value1, ref value2);
				TryMakeSameType(ref value2, ref value1);
				// Only '=' produces a result; any other operator, or a missing operand, returns
				// false.
				switch (operatorMatch.Groups[2].Value) {
					case "=":
						return value1 == null ? value2 == null : value1.Equals(value2);
				}
			}

			return false;
        }
	
		static object EvaluateSinglePredicateValue(
			[NotNull] IXPathSelectable xpathSelectable, [NotNull] string predicate
		) {
			if (predicate == null) throw new ArgumentNullException("predicate");
			if (xpathSelectable == null) throw new ArgumentNullException("xpathSelectable");
			Contract.CheckArgument(predicate.Length > 0, "predicate");
						
			Match functionMatch = PredicateFunctionPattern.Match(predicate);
			if (functionMatch.Success) {
				string functionName = functionMatch.Groups[1].Value;
				// Commas split the arguments, and each is evaluated as a full predicate, so
				// starts-with(@n, 'ab') receives the attribute value and "ab".
				IList<object> arguments = functionMatch.Groups[2].Value.Split(',')
					.Select(argument => EvaluatePredicate(xpathSelectable, argument.Trim()))
					.ToArray();
				return EvaluateFunction(functionName, arguments);
			} else if (
				predicate.Length >= 2 &&
				(predicate[0] == '"' || predicate[0] == '\'') &&
				(predicate[predicate.Length - 1] == '"' || predicate[predicate.Length - 1] == '\'')
			) {
				// String literal
				return predicate.Substring(1, predicate.Length - 2);
			} else if (predicate[0] == '@') {
                // Attribute
				IXPathAttribute[] attributes = xpathSelectable.GetAttributes();
				// A missing attribute array yields false and an absent attribute yields null;
				// MatchesPredicate treats both as false.
				if (attributes == null) {
					return false;
				} else {
					IXPathAttribute attribute = attributes.GetByName(predicate.Substring(1));
					return attribute != null ? attribute.Value : null;
				}
			} else if (predicate[0] == '#') {
				// Tag
				return xpathSelectable.Tags != null && xpathSelectable.Tags.Contains(predicate.Substring(1));
			} else {
				// Parsing tries int before double, so "5" becomes an int and "5.5" a double.
				int intValue;
				if (int.TryParse(predicate, out intValue)) {
					return intValue;
				}
				double doubleValue;
				if (double.TryParse(predicate, out doubleValue)) {
					return doubleValue;
				}
			}

			return false;
		}

		/// <summary>
		/// Changes value1 only when it is a string that parses as value2's numeric type.
		/// </summary>
		static void TryMakeSameType(ref object value1, ref object value2) {
			// Value2 forces value1's type if value1 is a string with a format corresponding to value2's type
			if (value2 is int && value1 is string) {
				int intValue1;
				if (int.TryParse((string)value1, out intValue1)) {
					value1 = intValue1;
				}
			} else if (value2 is double && value1 is string) {
				double doubleValue1;
				if (double.TryParse((string)value1, out doubleValue1)) {
					value1 = doubleValue1;
				}
			}
		}

		/// <summary>
		/// Accepts only paths starting with '/' that the standard XPath parser compiles. '#'
		/// becomes '@' so that tag tests parse like attribute tests.
		/// </summary>
		public static bool IsXPathValid(string value) {
			if (string.IsNullOrEmpty(value) || !value.StartsWith("/", StringComparison.Ordinal)) {
				return false;
			} else {
				try {
					var root = new System.Xml.XmlDocument();
					root.SelectNodes(value.Replace('#', '@'));
				} catch (System.Xml.XPath.XPathException) {
					return false;
				}

				return true;
			}
		}
	}
}
