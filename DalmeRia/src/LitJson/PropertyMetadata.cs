/*
 * Records a member's info, whether that member is a field, and its type.
 */
using System.Reflection;

namespace LitJson
{
    internal struct PropertyMetadata
    {
        public MemberInfo Info;
        public bool IsField;
        public System.Type Type;
    }
}
