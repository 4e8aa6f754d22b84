/*
 * Defines extension type names for true name, position, education and year of entry, all built on
 * one URN prefix, and the IUserExtends shape for storing them. Each IUserExtends row pairs a user
 * key with a type string, a value and appended text, so one user can hold many typed values.
 */
using System;

namespace DRALAVAN.Lib.Identity.Family
{
    public static class UserInfoExtendConsts
    {
        public const string EXT_USER_TRUENAME = "urn:dralavan:identity:truename";
        public const string EXT_USER_POSITION = "urn:dralavan:identity:position";
        public const string EXT_USER_EDUCATION = "urn:dralavan:identity:edu";
        public const string EXT_USER_YEAR_OF_ENTRY = "urn:dralavan:identity:yearofentry";
    }

    public interface IUserExtends<TKey> where TKey : IEquatable<TKey>
    {
        /// <summary>
        /// 用户Id
        /// </summary>
        TKey UserId { get; set; }
        /// <summary>
        /// 扩展类型
        /// </summary>
        string ExtType { get; set; }
        /// <summary>
        /// 扩展类型合法值
        /// </summary>
        string ExtValue { get; set; }
        /// <summary>
        /// 扩展类型附加信息
        /// </summary>
        string ExtValueAppend { get; set; }
    }
}
