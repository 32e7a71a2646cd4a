/*
 * Interprets script lines in a small language whose calls have the form .=NAME(args), keeping
 * named variables and labels between lines and moving the caller's line counter to make jumps and
 * conditional skips. ProcessAdvancedScript resets the nesting depth and passes the line to
 * ProcessAdvancedScriptSub. That method splits the arguments with ParseParameters and evaluates
 * each argument recursively, so nested calls are replaced by their results, and then runs the
 * named function. Functions that produce a value write it back through the ref string, while
 * SETVALUE, SETLABEL, GOTO and IF act on the variable list, the label list and lineNum. A GOTO to
 * a label not yet defined is held in m_pendingGotoLabel, and later lines are skipped until a
 * SETLABEL defines that label.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Text;
using MyUtil;

namespace FileAnalysis.Code
{
    //---------------------------------------------------------------------
    class AdvanceScripts
    {
        //varible unit
        class TVaribleUnit
        {
            /// <summary>
            /// One stored variable: its case-sensitive name, its text value, and typeof(string)
            /// when SetVal found the value quoted, otherwise typeof(int).
            /// </summary>
            public Type m_varType = null;
            public string m_varName = null;
            public string m_varValue = null;
        }

        //label unit
        class TLabelUnit
        {
            /// <summary>
            /// One label: its name and the line-counter value recorded by SETLABEL, which GOTO
            /// copies back into lineNum.
            /// </summary>
            public string m_labelName = null;
            public int m_labelPos = 0;
        }

        //advanced scripts symbol
        private const string STR_ADVANCED_SCRIPT_START = ".=";
        private const char STR_PARAMS_START = '(';
        private const char STR_PARAMS_STOP = ')';
        private const char STR_PARAMS_SPLIT = ',';
        /// <summary>
        /// SetVal treats a value that starts and ends with this quote as text and strips the
        /// quotes; arguments elsewhere keep their quotes, so STRINGADD joins quoted arguments with
        /// the quotes included.
        /// </summary>
        private const string STR_STRING_START = "\"";
        private const string STR_STRING_STOP = "\"";
        /// <summary>
        /// A trimmed line starting with this returns 0 with no effect, before any call in it is
        /// examined.
        /// </summary>
        private const string STR_STRONG_NOTATION = ";;";

        //advanced scripts function
        private const string STR_FUNC_SET_VAL = "SETVALUE";
        private const string STR_FUNC_GET_VALUE = "GETVALUE";
        private const string STR_FUNC_SET_LABEL = "SETLABEL"; 
        private const string STR_FUNC_GOTO = "GOTO";
        private const string STR_FUNC_IF = "IF";
        private const string STR_FUNC_GREATER = "GREATER";
        private const string STR_FUNC_GREATER_EQUAL = "GREATEREQUAL";
        private const string STR_FUNC_EQUAL = "EQUAL";
        private const string STR_FUNC_NUM_ADD = "NUMBERADD";
        private const string STR_FUNC_STR_ADD = "STRINGADD";

        
        //advanced scripts varible list
        private List<TVaribleUnit> m_varibles = new List<TVaribleUnit>();

        //advanqced scripts label list
        private List<TLabelUnit> m_labels = new List<TLabelUnit>();

        //string builder
        private StringBuilder m_strBuilder = new StringBuilder();

        //process advanced functions
        private int m_invokeLevel = 0;
        /// <summary>
        /// Name of a GOTO target that was not yet defined; while it is non-null, every call other
        /// than SETLABEL is skipped, and only the top-level line counter still advances.
        /// </summary>
        private string m_pendingGotoLabel = null;
        //process advanced scripts
        public int ProcessAdvancedScript (ref string advaceScriptObj, ref int lineNum)
        {
            // Depth 0 marks the call that owns the line, and only at depth 0 do the line-stepping
            // rules change lineNum. An exception inside a nested call, for example from NUMBERADD,
            // skips the decrement, so the depth is reset here for each new line.
            m_invokeLevel = 0;
            return ProcessAdvancedScriptSub (ref advaceScriptObj, ref lineNum);
        }

        //process advanced scripts sub
        private int ProcessAdvancedScriptSub (ref string advaceScriptStr, ref int lineNum)
        {
            // Works on a trimmed copy; advaceScriptStr changes only when a function produces a
            // value.
            string proc = advaceScriptStr;
            proc = proc.Trim();

            string procUp = proc.ToUpper();

            // Searched on the upper-cased copy, so the prefix and the function name are matched
            // regardless of case; the parameters are taken from the line as written.
            int pos = procUp.IndexOf(STR_ADVANCED_SCRIPT_START);
            int posParamStart = 0;
            int posParamStop = 0;

            string funcName = null;
            string funcParm = null;

            List<string> parms = new List<string>();
            int i = 0;

            // Stays 0 unless an argument or the function fails. Text with no ".=" marker falls
            // through to the final return with 0 and the string untouched, which is how literal
            // arguments such as 5 or "abc" pass through.
            int ret = 0;

            //if strong notation, return
            if( proc.StartsWith( STR_STRONG_NOTATION ) )
            {
                return ret;
            }

            //if it's advanced scripts
            if (pos >= 0)
            {
                //get the function name
                pos += STR_ADVANCED_SCRIPT_START.Length;
                // The first "(" after the marker ends the function name; without one the text is
                // not a call and 0 is returned.
                posParamStart = procUp.IndexOf(STR_PARAMS_START, pos);
                if (posParamStart < 0)
                {
                    return ret;
                }
                // The name is taken exactly as it lies between the marker and "(" with no
                // trimming, so .=getvalue(x) matches but a space before "(" makes it match no
                // case.
                funcName = procUp.Substring(pos, posParamStart - pos).ToUpper();

                //get the params
                posParamStop = procUp.LastIndexOf(STR_PARAMS_STOP);
                // The last ")" in the line closes the outer call, so nested calls keep their own
                // parentheses; anything after it is ignored, and text with no ")" does nothing and
                // returns 0.
                if (posParamStop >= 0)
                {
                    posParamStart++;
                    funcParm = proc.Substring(posParamStart, posParamStop - posParamStart).Trim();

                    // For example "x, .=NUMBERADD(1,2)" splits into "x" and " .=NUMBERADD(1,2)";
                    // unbalanced parentheses give null, which is reported as -1.
                    List<string> parsedParms = ParseParameters(funcParm);
                    if (parsedParms == null)
                    {
                        return -1;
                    }
                    parms.AddRange(parsedParms);

                    //process params
                    for (i = 0; i < parms.Count; i++)
                    {
                        string parmObj = parms[i].Trim();

                        // Each argument is evaluated one level deeper, so a call in an argument is
                        // replaced by its result before this function runs. For example, with n
                        // holding 4, .=NUMBERADD(.=GETVALUE(n),1) first turns its first argument
                        // into "4" and then yields "5".
                        m_invokeLevel++;
                        ret = ProcessAdvancedScriptSub (ref parmObj, ref lineNum);
                        m_invokeLevel--;

                        //if error
                        if (ret != 0)
                        {
                            return ret;
                        }

                        parms[i] = parmObj;
                    }

                    //if it's in the process of goto, don't do 
                    //incray lineNum except setlabel function
                    if (m_pendingGotoLabel != null && funcName != STR_FUNC_SET_LABEL)
                    {
                        // A skipped line still counts as one line at depth 0, so the caller keeps
                        // stepping toward the label; nested calls in skipped lines also return
                        // early and leave their text unevaluated.
                        if (m_invokeLevel == 0)
                        {
                            lineNum++;
                        }
                        return ret;
                    }

                    //incray lineNum
                    if (m_invokeLevel == 0)
                    {
                        // lineNum is advanced before the function runs, so SETLABEL records, and
                        // GOTO and IF adjust, a value that already points past this line; for
                        // example a line read at 7 leaves lineNum at 8 unless a jump or skip
                        // changes it.
                        lineNum++;
                    }

                    switch (funcName)
                    {
                        //--------------------------------
                        case STR_FUNC_SET_VAL:
                            {
                                // Stores the evaluated second argument under the first argument's
                                // name; the call itself produces no value and leaves the text as
                                // it is.
                                if (parms.Count != 2)
                                {
                                    return -1;
                                }
                                //set value
                                ret = SetVal(parms[0], parms[1]);
                            }
                            break;

                        //--------------------------------
                        case STR_FUNC_GET_VALUE:
                            {
                                if (parms.Count != 1)
                                {
                                    return -1;
                                }
                                //get value
                                TVaribleUnit varibleUnit = GetVal(parms[0]);
                                // GetVal returns null for an unknown name, which is an error.
                                if (varibleUnit == null)
                                {
                                    return -1;
                                }
                                // The stored text replaces the whole call, so at depth 0 the
                                // caller's string now holds the value itself.
                                advaceScriptStr = varibleUnit.m_varValue;
                            }
                            break;

                        //--------------------------------
                        case STR_FUNC_SET_LABEL:
                            {
                                if (parms.Count != 1)
                                {
                                    return -1;
                                }
                                // The label stores the already advanced lineNum, so a later GOTO
                                // resumes at the line after this SETLABEL; defining the same name
                                // again moves the label.
                                ret = SetLabel(parms[0], lineNum);

                                // When a pending forward GOTO is in progress, lineNum is set to
                                // the stored position of the pending label, and the GOTO ends
                                // once its label is reached.
                                if (m_pendingGotoLabel != null)
                                {
                                    TLabelUnit labelUnit = GetLabel(m_pendingGotoLabel);
                                    if (labelUnit != null)
                                    {
                                        lineNum = labelUnit.m_labelPos;
                                        m_pendingGotoLabel = null;
                                    }
                                }
                            }
                            break;

                        //--------------------------------
                        case STR_FUNC_IF:
                            {
                                if (parms.Count != 1)
                                {
                                    return -1;
                                }

                                int ifvalue;
                                // Text that is not a whole number parses as 0, so it counts as
                                // false just like "0".
                                int.TryParse(parms[0], out ifvalue);

                                // A false condition at depth 0 advances lineNum once more and so
                                // skips the next line. For example .=IF(.=GREATER(3,5)) receives
                                // "0" and skips one line, while a true value, or an IF nested
                                // inside another call, changes nothing.
                                if( ifvalue == 0 && m_invokeLevel == 0 )
                                {
                                    lineNum++;
                                }
                            }
                            break;

                        //--------------------------------
                        case STR_FUNC_GREATER:
                            {
                                if (parms.Count != 2)
                                {
                                    return -1;
                                }

                                // Compares through CompareValues, so "10" is greater than "9"; the
                                // result is "1" or "0", which IF reads as true or false.
                                advaceScriptStr = (CompareValues(parms[0], parms[1]) > 0) ? "1" : "0";
                            }
                            break;

                        //--------------------------------
                        case STR_FUNC_GREATER_EQUAL:
                            {
                                if (parms.Count != 2)
                                {
                                    return -1;
                                }

                                // Same as GREATER but also gives "1" when both sides compare
                                // equal, for example 5 and 5.
                                advaceScriptStr = (CompareValues(parms[0], parms[1]) >= 0) ? "1" : "0";
                            }
                            break;

                        //--------------------------------
                        case STR_FUNC_EQUAL:
                            {
                                if (parms.Count != 2)
                                {
                                    return -1;
                                }

                                // Compares the text directly rather than through CompareValues, so
                                // "01" and "1" give "0".
                                advaceScriptStr = (parms[0].CompareTo(parms[1]) == 0) ? "1" : "0";
                            }
                            break;

                        //--------------------------------
                        case STR_FUNC_GOTO:
                            {
                                if (parms.Count != 1)
                                {
                                    return -1;
                                }
                                //get the target label
                                TLabelUnit labelUnit = GetLabel(parms[0]);
                                // A label already defined jumps at once by overwriting lineNum; an
                                // unknown one becomes the pending label, and the following lines
                                // are skipped until SETLABEL defines it.
                                if (labelUnit != null)
                                {
                                    lineNum = labelUnit.m_labelPos;
                                }
                                else
                                {
                                    //if not found, set global
                                    m_pendingGotoLabel = parms[0];
                                }
                            }
                            break;

                        //--------------------------------
                        case STR_FUNC_NUM_ADD:
                            {
                                if (parms.Count != 2)
                                {
                                    return -1;
                                }

                                // Both arguments go through Convert.ToInt32, so NUMBERADD(2,3)
                                // gives "5", but text that is not a whole number throws rather
                                // than returning -1.
                                advaceScriptStr = ( Convert.ToInt32(parms[0]) + Convert.ToInt32(parms[1]) ).ToString();
                            }
                            break;

                        //--------------------------------
                        case STR_FUNC_STR_ADD:
                            {
                                if (parms.Count != 2)
                                {
                                    return -1;
                                }

                                // Joins the arguments as they are, quotes included, so
                                // STRINGADD("a",b) gives "a"b.
                                advaceScriptStr = parms[0] + parms[1];
                            }
                            break;

                        //--------------------------------
                        default:
                            // An unknown name undoes the earlier increment at depth 0, which
                            // leaves lineNum where it was, and -1 is returned.
                            if (m_invokeLevel == 0)
                            {
                                lineNum--;
                            }
                            ret = -1;

                            break;
                    }
                }
            }

            return ret;
        }

        //parse params
        private List<string> ParseParameters(string parameters)
        {
            List<string> parmsList = new List<string>();
            // level is the parenthesis depth; only commas at depth 0 split, so commas inside
            // nested calls stay with their argument.
            int level = 0;
            int i;

            int posStart;

            posStart = 0;
            for (i = 0; i < parameters.Length; i++)
            {
                char ch = parameters[i];

                if (ch == '(')
                {
                    level++;
                }
                else if (ch == ')')
                {
                    level--;
                }

                // A ")" with no matching "(" stops the scan with level at -1, and the check below
                // turns that into null, as it does for an unclosed "(".
                if (level < 0)
                {
                    break;
                }

                if (level <= 0)
                {
                    if (ch == ',')
                    {
                        parmsList.Add(parameters.Substring(posStart, i - posStart));
                        posStart = i + 1;
                    }
                }
            }

            if (level != 0)
            {
                return null;
            }
            else
            {
                // The text after the last top-level comma is the final argument, so empty input
                // gives one empty argument and "a," gives "a" and an empty one.
                parmsList.Add(parameters.Substring(posStart, i - posStart));
            }
            return parmsList;
        }

        //set val
        private int SetVal(string varName, string varValue)
        {
            int i = 0;

            varValue = varValue.Trim();

            Type varType = null;

            //it's a strint values
            if (varValue.StartsWith(STR_STRING_START)
                && varValue.EndsWith(STR_STRING_STOP) )
            {
                varValue = varValue.Trim(STR_STRING_START.ToCharArray());
                varType = typeof(string);
            }
            else
            {
                varType = typeof(int);
            }

            //set target varible value
            for (i = 0; i < m_varibles.Count; i++)
            {
                if (m_varibles[i].m_varName == varName)
                {
                    m_varibles[i].m_varValue = varValue;
                    m_varibles[i].m_varType = varType;
                    break;
                }
            }

            //not found? add a new unit
            if (i == m_varibles.Count)
            {
                TVaribleUnit newVarible = new TVaribleUnit();

                newVarible.m_varName = varName;
                newVarible.m_varValue = varValue;
                newVarible.m_varType = varType;

                m_varibles.Add(newVarible);
            }

            return 0;
        }

        //get varible
        private TVaribleUnit GetVal(string varName)
        {
            int i;
            TVaribleUnit varibleUnit = null;
            // Linear search by exact name; returns null when the name is absent, which GETVALUE
            // reports as -1.
            for (i = 0; i < m_varibles.Count; i++)
            {
                if (m_varibles[i].m_varName == varName)
                {
                    varibleUnit = m_varibles[i];
                    break;
                }
            }

            return varibleUnit;
        }

        //set label
        private int SetLabel(string labelName, int labelPos)
        {
            int i;
            TLabelUnit labelUnit = null;
            // Uses the same update-or-append pattern as SetVal, so each name appears once and its
            // latest position wins; the result is always 0.
            for (i = 0; i < m_labels.Count; i++)
            {
                if (m_labels[i].m_labelName == labelName)
                {
                    m_labels[i].m_labelPos = labelPos;
                    break;
                }
            }

            if (i == m_labels.Count)
            {
                labelUnit = new TLabelUnit();

                labelUnit.m_labelName = labelName;
                labelUnit.m_labelPos = labelPos;

                m_labels.Add(labelUnit);
            }

            return 0;
        }

        //get label
        private TLabelUnit GetLabel(string labelName)
        {
            int i;
            TLabelUnit labelUnit = null;
            // Returns null for an unknown label, which GOTO turns into a pending forward jump.
            for (i = 0; i < m_labels.Count; i++)
            {
                if (m_labels[i].m_labelName == labelName)
                {
                    labelUnit = m_labels[i];
                    break;
                }
            }

            return labelUnit;
        }

        // Whole numbers compare by value, so "9" is less than "10"; other text compares as strings.
        private static int CompareValues(string left, string right)
        {
            int leftNum, rightNum;
            if (int.TryParse(left, out leftNum) && int.TryParse(right, out rightNum))
            {
                return leftNum.CompareTo(rightNum);
            }
            return left.CompareTo(right);
        }

        //get message
        public string GetMessage()
        {
            string retStr = null;
            // Returns null rather than empty text when nothing is buffered, and empties the
            // builder on every call, so each text is returned once.
            if (m_strBuilder.Length > 0)
            {
                 retStr = m_strBuilder.ToString();
            }
            m_strBuilder.Length = 0;

            return retStr;
        }
    }
}
