// Stand-in for the obfuscator's attribute, which only marks members that it left as they are.
using System;

namespace OPS.Obfuscator.Attribute
{
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public class NotObfuscatedCauseAttribute : System.Attribute
    {
        public NotObfuscatedCauseAttribute(string cause) { }
    }
}
