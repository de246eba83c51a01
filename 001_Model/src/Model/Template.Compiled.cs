/*
 * Adds to Template a read-only field that holds a parse tree node.
 */
using System;
using System.Collections.Generic;

namespace Model
{
    public partial class Template
    {
        /// <summary>
        /// Only a Template constructor or initializer can assign this field.
        /// </summary>
        private readonly ParseTreeNode _compiled;
    }
}
