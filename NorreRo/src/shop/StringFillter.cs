/*
 * Rewrites user text before it is put into SQL literals and shown on pages. strFillter and myStr
 * both swap single quotes and ASCII commas for full-width quote and comma characters, turn
 * newlines and spaces into <br> and &nbsp;, and replace a fixed word list with <del>XXX</del>.
 * strFillter encodes angle brackets, while myStr turns &lt; and &gt; back into brackets. strEdit
 * does only the quote and comma swap.
 */
using System;

namespace shop
{
	public class StringFillter
	{
		public string strFillter(string old)
		{
			old = old.Replace("'","“");
			old = old.Replace(",","，");
			// Brackets are encoded before the <br> and <del> tags are added, so those added tags
			// stay real markup.
			old = old.Replace("<","&lt;");
			old = old.Replace(">","&gt;");
			old = old.Replace("\n","<br>");
			old = old.Replace("\040","&nbsp;");
			old = old.Replace(" ","&nbsp;");
			old = old.Replace("我靠","<del>XXX</del>");
			old = old.Replace("他妈的","<del>XXX</del>");
			old = old.Replace("他奶奶","<del>XXX</del>");
			old = old.Replace("我日","<del>XXX</del>");
			old = old.Replace("我操","<del>XXX</del>");
			old = old.Replace("非典","<del>XXX</del>");
			old = old.Replace("法轮功","<del>XXX</del>");
			old = old.Replace("台独","<del>XXX</del>");
			old = old.Replace("政府","<del>XXX</del>");
			old = old.Replace("基巴","<del>XXX</del>");
			return old;			
		}

		public string myStr(string old)
		{
			old = old.Replace("'","“");
			old = old.Replace(",","，");
			old = old.Replace("\n","<br>");
			// Unlike strFillter, this turns entities back into brackets, so tags already in the
			// input reach the page as markup.
			old = old.Replace("&lt;","<");
			old = old.Replace("&gt;",">");
			old = old.Replace("\040","&nbsp;");
			old = old.Replace(" ","&nbsp;");
			old = old.Replace("我靠","<del>XXX</del>");
			old = old.Replace("他妈的","<del>XXX</del>");
			old = old.Replace("他奶奶","<del>XXX</del>");
			old = old.Replace("我日","<del>XXX</del>");
			old = old.Replace("我操","<del>XXX</del>");
			old = old.Replace("非典","<del>XXX</del>");
			old = old.Replace("法轮功","<del>XXX</del>");
			old = old.Replace("台独","<del>XXX</del>");
			old = old.Replace("政府","<del>XXX</del>");
			old = old.Replace("基巴","<del>XXX</del>");
			return old;			
		}
		public string strEdit(string old)
		{
			// Spaces, newlines and brackets are left as typed.
			old = old.Replace("'","“");
			old = old.Replace(",","，");
			return old;			
		}

	}
}
