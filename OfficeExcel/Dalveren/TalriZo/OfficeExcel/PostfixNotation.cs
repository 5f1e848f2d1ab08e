/*
 * Converts an arithmetic expression string into postfix order using an operator stack, then
 * evaluates a postfix token list as decimals. Transform cleans the input, tokenizes it with Split,
 * and sends numbers and function-like tokens straight to the output, while operators and grouping
 * tokens pass through the stack ordered by GetPriority. Calculate takes such a list from the
 * front, pushing numbers and folding the top two values for each operator. Transform reports
 * failure by returning null, while Calculate rethrows. Calculate also empties the list it is
 * given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OfficeExcel;

namespace Dalveren.TalriZo.OfficeExcel
{
    /// <summary>
    /// 연산식에 대한 후위 표기식 클래스
    /// 연산식 중 연산자와 오퍼레이터블을 연산자 우선순위에 따라 재정렬함.
    /// </summary>
    internal class PostfixNotation
    {
        /// <summary>
        /// 함수식 클래스
        /// </summary>
        private static string[] OperatorableString =
        {
            StringDecryptor.D(""),
            StringDecryptor.D(""),
            StringDecryptor.D(""),
            StringDecryptor.D("")
        };

        /// <summary>
        /// 연산 기호 클래스
        /// </summary>
        private static string[] Operators =
        {
            StringDecryptor.D(""),
            StringDecryptor.D(""),
            StringDecryptor.D(""),
            StringDecryptor.D(""),
            StringDecryptor.D("")
        };

        /// <summary>
        /// 분리 기호 클래스
        /// </summary>
        private static char[] Separators =
        {
            '+',
            '-',
            '*',
            '/',
            '(',
            ')',
            '^'
        };

        /// <summary>
        /// 연산식에 대한 후위 표기식으로 변환후 리스트로 리턴
        /// </summary>
        /// <param name="expression">연산식</param>
        /// <returns>변환된 후위 표기식(List타입)</returns>
        internal static List<string> Transform(string expression)
        {
            // Any failure below, such as an unmatched closing group, is caught and reported as
            // null, the same result as for empty input.
            try
            {
                // Strips every occurrence of the StringDecryptor.D value and trims; input that
                // becomes empty returns null.
                expression = expression.Replace(StringDecryptor.D(""), "").Trim();
                if (string.IsNullOrEmpty(expression))
                    return null;

                //음수 처리: expression이 '-'로 시작할 경우 계산식을 괄호로 강제 설정힘.
                if (expression.Length > 0 && expression[0] == '-')
                    expression = StringDecryptor.D("") + expression + StringDecryptor.D("");

                Stack<string> stack = new Stack<string>();
                List<string> output = new List<string>();
                // The checks below are separate ifs, not else-ifs, so one token can match more
                // than one of them.
                foreach (string token in Split(expression))
                {
                    decimal number;
                    // Numeric tokens go straight to the output; decimal.TryParse uses the current
                    // culture.
                    if (decimal.TryParse(token, out number))
                    {
                        output.Add(token);
                    }

                    if (token == StringDecryptor.D(""))
                    {
                        stack.Push(token);
                    }
                    if (token == StringDecryptor.D(""))
                    {
                        // Pops operators into the output until the matching opening token; if the
                        // stack runs out first, the Pop after the loop throws and Transform
                        // returns null.
                        while (stack.Count != 0 && stack.Peek() != StringDecryptor.D(""))
                            output.Add(stack.Pop());
                        // Discards the opening token itself, so grouping tokens never reach the
                        // output.
                        stack.Pop();
                    }
                    if (IsOperator(token))
                    {
                        // Pops while the stacked item's priority is greater than or equal to the
                        // new one's, so equal-priority operators are applied left to right; an
                        // item of priority 0 stops the loop.
                        while (stack.Count != 0 && GetPriority(stack.Peek()) >= GetPriority(token))
                            output.Add(stack.Pop());
                        stack.Push(token);
                    }
                    if (IsOperatorable(token))
                    {
                        // Function-like tokens are copied to the output whole, without being split
                        // further.
                        output.Add(token);
                    }
                }

                // Leftover operators are added in pop order, so the last one pushed comes first.
                while (stack.Count != 0)
                    output.Add(stack.Pop());
                return output;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// 수식을 분리하여 배열로 리턴
        /// </summary>
        /// <param name="expression">연산식</param>
        /// <returns>분리된 연산식에 대한 배열</returns>
        private static string[] Split(string expression)
        {
            // Cuts the text at each separator character and keeps the separators as their own
            // tokens; for example, "12+3" gives "12", "+", "3".
            List<string> strList = new List<string>();
            string tmpString = string.Empty;
            string tempExpr = expression;
            for (int i = 0; i < tempExpr.Length; i++)
            {
                char tmpChar = tempExpr[i];
                if (Separators.Contains(tmpChar))
                {
                    bool isContinue = true;

                    if (tmpChar == '(')
                    {
                        // A '(' right after text that exactly matches an OperatorableString entry,
                        // in any case, is kept inside the current token instead of splitting.
                        if (OperatorableString.Contains(tmpString.ToUpper()))
                        {
                            isContinue = false;
                        }
                    }
                    else if (tmpChar == ')')
                    {
                        // A ')' is kept in the token when the text so far contains any
                        // OperatorableString entry, so a function call like NAME(...) stays one
                        // token from name to closing bracket.
                        for (int o = 0; o < OperatorableString.Length; o++)
                        {
                            string tmpOperatorableString = OperatorableString[o];
                            if (tmpString.ToUpper().Contains(tmpOperatorableString))
                            {
                                isContinue = false;
                                break;
                            }
                        }
                    }

                    if (isContinue)
                    {
                        // Empty pending text is skipped, so adjacent separators such as ")+" yield
                        // no empty tokens.
                        if (!string.IsNullOrEmpty(tmpString))
                        {
                            strList.Add(tmpString);
                        }
                        strList.Add(tmpChar.ToString());
                        tmpString = string.Empty;
                    }
                    else
                    {
                        tmpString += tmpChar.ToString();
                    }
                }
                else
                {
                    tmpString += tmpChar.ToString();
                }
            }
            // Text after the last separator is added as the final token.
            if (!string.IsNullOrEmpty(tmpString))
            {
                strList.Add(tmpString);
            }
            return strList.ToArray();
        }

        /// <summary>
        /// c의 우선순위를 숫자로 리턴
        /// </summary>
        /// <param name="c">연산 기호</param>
        /// <returns>연산 기호에 대한 우선순위</returns>
        private static int GetPriority(string c)
        {
            // Returns 3, 2 or 1 for the listed values and 0 for anything else, including grouping
            // tokens left on the stack in Transform.
            if (c == StringDecryptor.D(""))
            {
                return 3;
            }
            else if (c == StringDecryptor.D("") || c == StringDecryptor.D(""))
            {
                return 2;
            }
            else if (c == StringDecryptor.D("") || c == StringDecryptor.D(""))
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// c가 사칙연산자인지 불리언값으로 리턴
        /// </summary>
        /// <param name="c">연산 기호</param>
        /// <returns>연산 기호일 경우 true</returns>
        private static bool IsOperator(string c)
        {
            // Needs an exact match against the Operators entries.
            return Operators.Contains(c);
        }

        /// <summary>
        /// c가 오퍼레이터블함수 인지 리턴
        /// </summary>
        /// <param name="c">연산 기호</param>
        /// <returns>오퍼레이터블 함수일 경우 true</returns>
        private static bool IsOperatorable(string c)
        {
            // Only c is upper-cased, so an entry matches only if it is itself written in capitals;
            // matching is by substring, so any token containing an entry counts.
            foreach (string op in OperatorableString)
            {
                if (c.ToUpper().Contains(op))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// 계산식에 대한 값을 결과값으로 리턴
        /// </summary>
        /// <param name="param">계산식 값 리스트</param>
        /// <returns>계산식 결과 값</returns>
        internal static decimal Calculate(List<string> param)
        {
            // A separate local list from the class's Operators array; only tokens in this list are
            // treated as operators.
            string[] operatorStrings =
                {
                    StringDecryptor.D(""),
                    StringDecryptor.D(""),
                    StringDecryptor.D(""),
                    StringDecryptor.D(""),
                    StringDecryptor.D("")
                };

            Stack<decimal> stack = new Stack<decimal>();
            string token = "";
            try
            {
                // Removes each token from the front of param, so the caller's list is empty after
                // a successful call.
                while (param.Count > 0)
                {
                    token = param[0];
                    param.RemoveAt(0);
                    // Empty tokens are skipped and push nothing.
                    if (!string.IsNullOrEmpty(token))
                    {
                        if (operatorStrings.Contains(token))
                        {

                            // The right operand is popped first because it was pushed last: with 8
                            // then 2 on the stack, a matched token starting with '-' gives 8 - 2 =
                            // 6; fewer than two values makes Pop throw.
                            decimal rightOp = stack.Pop();
                            decimal leftOp = stack.Pop();
                            // Only the first character picks the operation.
                            switch (token[0])
                            {
                                case '+':
                                    stack.Push(leftOp + rightOp);
                                    break;
                                case '-':
                                    stack.Push(leftOp - rightOp);
                                    break;
                                case '*':
                                    stack.Push(leftOp * rightOp);
                                    break;
                                case '/':
                                    // Division by zero pushes 0 instead of throwing
                                    // DivideByZeroException.
                                    if (rightOp == 0) {
                                        stack.Push(0);  //0으로 나누게 될 경우 0으로 리턴
                                    }
                                    else
                                    {
                                        stack.Push(leftOp / rightOp);
                                    }
                                    break;
                                case '^':
                                    // The power is computed in double; converting back to decimal
                                    // throws OverflowException when the result is NaN, infinite or
                                    // outside the decimal range.
                                    stack.Push((decimal)Math.Pow((double)leftOp, (double)rightOp));
                                    break;
                            }
                        }
                        else
                        {
                            // Any other token must parse as a decimal in the current culture,
                            // otherwise a FormatException is thrown.
                            stack.Push(decimal.Parse(token));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs and then rethrows, unlike Transform, so callers have to catch it
                // themselves.
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);
                throw;
            }

            // The result is the last value pushed; an empty list makes this Pop throw outside the
            // try, so nothing is logged.
            return stack.Pop();
        }
    }
}
