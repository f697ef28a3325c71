using System;
using System.Collections;
using UnityEngine;

namespace Skidbladnir
{
    internal partial class AutoTest : MonoBehaviour
    {
        private bool _setupFailed;

        // Steps through a shot's setup; a step that throws is noted and
        // ends that setup instead of the whole pass. Nested steps are
        // guarded the same way.
        private IEnumerator Guarded(IEnumerator e, string name)
        {
            _setupFailed = false;
            while (true)
            {
                object step;
                try
                {
                    if (!e.MoveNext())
                        yield break;
                    step = e.Current;
                }
                catch (Exception ex)
                {
                    Note(string.Format("shot {0} setup failed: {1}", name, ex));
                    _setupFailed = true;
                    yield break;
                }
                IEnumerator nested = step as IEnumerator;
                // Nested enumerators are wrapped so their throws are caught too. The nested call
                // resets and then sets the shared flag, and the check below reads it to end this
                // level as well.
                yield return nested != null ? Guarded(nested, name) : step;
                if (_setupFailed)
                    yield break;
            }
        }
    }
}
