/*
 * Keyed container of DisplayNode values that can nest inside other nodes. The indexer returns null
 * for a missing key and sets or replaces a value. Add rejects a duplicate key with the
 * dictionary's ArgumentException. Enumeration yields only the values, and ToIndentedString renders
 * the tree by recursing into child ConfigNode and NodeCollection values. Equals compares two nodes
 * key by key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace midaLio
{
    internal sealed class ConfigNode : DisplayNode, IEnumerable<DisplayNode>
    {
        #region MEMBERS
        /// <summary>
        /// Entries are kept in the order they were inserted as long as none are removed.
        /// Enumeration and ToIndentedString both follow this order.
        /// </summary>
        private Dictionary<string, DisplayNode> _entries = new Dictionary<string, DisplayNode>(); // Dictionary<key, value>
        #endregion

        #region CONSTRUCTOR
        public ConfigNode() { }
        #endregion

        #region METHODS

        // 方法 1 返回集合中包含元素的数量
        public int GetCount()
        {
            return this._entries.Count;
        }
        // 方法 2 返回集合中存储的所有key
        public List<string> GetKeys()
        {
            return this._entries.Keys.ToList<string>();
        }

        // 方法 3 返回/修改与给定键key的值相关的信息
        public DisplayNode this[string key]
        {
            get
            {
                return _entries.ContainsKey(key) ? _entries[key] : null; // 如果 key 存在，返回；否则返回 null
            }
            set
            {
                this._entries[key] = value; // 在集合中存储key关联的值
            }
        }

        // 方法 4 添加新的key和value
        public void Add(string key, DisplayNode value)
        {
            this._entries.Add(key, value);
        }

        /// <summary>
        /// IEnumerator 返回新的枚举器
        /// </summary>
        public IEnumerator<DisplayNode> GetEnumerator()
        {
            // The values are taken into a new list when this is called. The enumerator walks that
            // list rather than the live dictionary.
            return new ListEnumerator((from keyValuePair in this._entries select keyValuePair.Value).ToList<DisplayNode>());
        }

        /// <summary>
        /// 显式接口成员实现:IEnumerable
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        /// <summary>
        /// string ToString()
        /// </summary>
        /// <returns>object type [string]</returns>
        public override string ToString() { return StringDecoder.Decode("oA=="); }
        /// <summary>
        /// 输出TLV元素当前的信息，实质上是一个递归函数
        /// </summary>
        public override string ToIndentedString(int indentLevel)
        {
            var stringBuilder = new StringBuilder(); // stringBuilder to hold returned value
            foreach (KeyValuePair<string, DisplayNode> keyValuePair in this._entries)
            {
                // Container children get a header line and then their own rendering two spaces
                // deeper. Starting at indentLevel 0, a nested node's entries print at 2 and a node
                // nested inside that at 4.
                if (keyValuePair.Value is NodeCollection || keyValuePair.Value is ConfigNode)
                {
                    stringBuilder.AppendFormat(
                        StringDecoder.Decode("x\u001eV\u0019Qm~+8r\u001f\u001cp|w*&p\u0013Ua5s\u0010+y^%"),
                        new string(' ', indentLevel), keyValuePair.Key, keyValuePair.Value.GetType().Name);
                    stringBuilder.Append(keyValuePair.Value.ToIndentedString(indentLevel + 2));
                    continue;
                }

                // 打印方法信息
                stringBuilder.AppendFormat(StringDecoder.Decode("x\u001eV\u0019Qm~+8r\u001f\u001cp|w*&p\u0013Ua5s\u0010-p\u000f%4~*F%"),
                    new string(' ', indentLevel), keyValuePair.Key, keyValuePair.Value.GetType().Name,
                    keyValuePair.Value.ToString());
            }
            // return the string 
            return stringBuilder.ToString();
        }

        public override bool Equals(DisplayNode other)
        {
            var dictionary = other as ConfigNode;
            // Equal counts are checked first. With equal counts, any key of this node missing from
            // the other makes the other's indexer return null, so the comparison below fails
            // instead of needing a separate key-set check.
            if (dictionary is null || dictionary.GetCount() != this.GetCount())
            {
                return false;
            }
            // Values are matched by key, so insertion order does not affect equality.
            foreach (string key in this._entries.Keys)
            {
                if (!this._entries[key].Equals(dictionary[key]))
                {
                    return false;
                }
            }
            return true;
        }
        #endregion
    }
}
