/*
 * Typed list of ProgressInfoConnection objects built on CollectionBase, offering only adding and
 * read access by index.
 */
using System.Collections;
using System.Collections.Generic;
using System.Timers;
using com.garmevan.rpc;

namespace com.garmevan.console.common
{
    public class ProgressInfoConnectionCollection : CollectionBase
    {
        public ProgressInfoConnection this[int index]
        {
            get { return (ProgressInfoConnection) List[index]; }
        }

        public int Add(ProgressInfoConnection value)
        {
            return List.Add(value);
        }
    }
}
