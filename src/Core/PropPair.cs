/*
 * Holds one property's name, value and scope; an empty scope means custom properties, otherwise
 * the scope is the configuration name. The two-argument constructor gives the empty scope.
 */
namespace SolidWorksModifyRecord.Core
{
    // 一条属性：名称、值、作用域（空串=自定义，否则为配置名）。
    public sealed class PropPair
    {
        public string Name  { get; set; }
        public string Value { get; set; }
        public string Scope { get; set; }

        public PropPair(string n, string v)
        {
            Name  = n;
            Value = v;
            Scope = string.Empty;
        }

        public PropPair(string n, string v, string scope)
        {
            Name  = n;
            Value = v;
            Scope = scope;
        }

        public override string ToString() => Name + " = " + Value;
    }
}
