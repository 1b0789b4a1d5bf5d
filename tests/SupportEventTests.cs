/*
 * Tests for the support library's event and lifetime helpers: weak references, weak event
 * listeners, property-change observers, dispose handling, ContinueWhenAll, a count-down timer and
 * CompositeException. Notifier raises PropertyChanged only for Name, so the observer test can
 * reach Other only through explicit signals. Waits on ManualResetEvent use timeouts, so a broken
 * helper fails its test instead of hanging it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using NormeTix.Support;
using Xunit;

namespace NormeTix.Tests
{
    public class SupportEventTests
    {
        public class Notifier : INotifyPropertyChanged
        {
            private string name;

            public event PropertyChangedEventHandler PropertyChanged;

            public string Name
            {
                get { return name; }
                set { name = value; Raise("Name"); }
            }

            public int Other { get; set; }

            public void Raise(string propertyName)
            {
                // Copying the handler to a local stops a concurrent unsubscribe from nulling it
                // between the check and the call.
                var handler = PropertyChanged;
                if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Counts calls to OnDispose so the test can show that a second Dispose never reaches it.
        /// </summary>
        class Resource : Disposable
        {
            public int Disposals;

            public void Use()
            {
                VerifyUndisposed();
            }

            protected override void OnDispose(DisposeSource source)
            {
                Disposals++;
                base.OnDispose(source);
            }
        }

        [Fact]
        public void WeakReferencesGiveTheirTargetAndItsHash()
        {
            // new string makes a fresh instance, so Assert.Same checks real identity rather than
            // an interned literal.
            var target = new string('x', 3);
            HashWeakReference<string> reference = target;
            string back = reference;

            Assert.Same(target, new NormeTix.Support.WeakReference<string>(target).Target);
            Assert.Equal(target.GetHashCode(), reference.GetHashCode());
            Assert.Same(target, back);
            Assert.Throws<ArgumentNullException>(() => new HashWeakReference<string>(null));
        }

        [Fact]
        public void AWeakEventListenerStopsCallingOnceItsTargetIsCollectedOrItIsDisposed()
        {
            var notifier = new Notifier();
            var calls = 0;
            // Building the first listener on a thread that has already ended leaves no local on
            // this stack holding it or its List target, so the collections below can reclaim both.
            TimeServiceTests.OnThreadOfItsOwn(() => new PropertyChangedWeakEventListener<List<string>, Notifier>(new List<string>(), notifier, (t, n, e) => calls++));
            // This change may still reach the first listener because no collection has run yet,
            // which is why calls may be 1.
            notifier.Name = "a";
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            notifier.Name = "b";

            var target = new List<string>();
            var listener = new PropertyChangedWeakEventListener<List<string>, Notifier>(target, notifier, (t, n, e) => t.Add(n.Name));
            notifier.Name = "c";
            // Disposing detaches the listener, so "d" is never added and "c" is the only name
            // recorded.
            listener.Dispose();
            notifier.Name = "d";

            var collection = new ObservableCollection<int>();
            // The using block disposes the collection listener after the first Add, so 5 is
            // recorded and 6 is not.
            using (new CollectionChangedWeakEventListener<List<string>, ObservableCollection<int>>(target, collection, (t, c, e) => t.Add("added " + e.NewItems[0])))
                collection.Add(5);
            collection.Add(6);

            Assert.True(calls <= 1);
            Assert.Equal(new[] { "c", "added 5" }, target);
        }

        [Fact]
        public void ObserverExtensionSignalsWatchedPropertiesUntilStopped()
        {
            var notifier = new Notifier();
            var seen = new List<string>();

            // SignalNow fires once at registration while Name is still null, which gives "name:".
            notifier.WhenPropertyChanges(n => n.Name, ObserverFlags.SignalNow, n => seen.Add("name:" + n.Name));
            notifier.WhenPropertyChanges("Other", n => seen.Add("other"));
            // Trace of seen: this change adds "name:x"; Unwatched matches no observer; signalling
            // Other adds "other"; signalling all adds "name:x" and "other"; after StopListeningTo,
            // "y" adds nothing and Raise(null) reaches only Other; after StopListening nothing is
            // added.
            notifier.Name = "x";
            notifier.Raise("Unwatched");
            notifier.SignalPropertyChange(n => n.Other);
            notifier.SignalPropertyChange();
            notifier.StopListeningTo(n => n.Name);
            notifier.Name = "y";
            notifier.Raise(null);
            notifier.StopListening();
            notifier.SignalPropertyChange();

            Assert.Equal(new[] { "name:", "name:x", "other", "name:x", "other", "other" }, seen);
        }

        [Fact]
        public void PropertyChangedArgumentsTellWhichPropertiesTheyAffect()
        {
            // A null property name means every property changed, so it affects any name asked
            // about.
            var all = new PropertyChangedEventArgs(null);
            var name = new PropertyChangedEventArgs("Name");

            Assert.True(all.AffectsAll());
            Assert.True(all.Affects("Name"));
            Assert.True(name.AffectsAnyOf("Other", "Name"));
            Assert.False(name.Affects("Other"));
            Assert.Throws<ArgumentException>(() => name.AffectsAnyOf());
        }

        [Fact]
        public void DisposeRunsOnceAndDisposedObjectsRefuseUse()
        {
            var resource = new Resource();
            resource.Use();
            resource.Dispose();
            resource.Dispose();

            Assert.Equal(1, resource.Disposals);
            Assert.Throws<ObjectDisposedException>(() => resource.Use());
            // Args built with false refuse a cancel, and args built with true accept one.
            Assert.Throws<InvalidOperationException>(() => new DisposeRequestedEventArgs(false).Cancel = true);
            Assert.True(new DisposeRequestedEventArgs(true) { Cancel = true }.Cancel);
        }

        [Fact]
        public void ContinueWhenAllWaitsForTasksAndWaitHandles()
        {
            var gate = new ManualResetEvent(false);
            var task = new TaskCompletionSource<int>();
            var done = new ManualResetEvent(false);
            object[] seen = null;

            // The null entry is passed on in the argument array, and the continuation waits for
            // both the task and the wait handle.
            Task.Factory.ContinueWhenAll(new object[] { task.Task, gate, null }, arguments => { seen = arguments; done.Set(); });
            task.SetResult(1);
            // Finishing the task alone must not start the continuation while the gate is unset.
            Assert.False(done.WaitOne(100));
            gate.Set();
            Assert.True(done.WaitOne(5000));
            Assert.Equal(3, seen.Length);

            // The reset stops the next check from passing on the first continuation's signal.
            done.Reset();
            Task.Factory.ContinueWhenAll(new List<object> { gate }, arguments => done.Set());
            Assert.True(done.WaitOne(5000));
            // An item that is neither a task nor a wait handle is rejected with
            // InvalidOperationException at the call.
            Assert.Throws<InvalidOperationException>(() => Task.Factory.ContinueWhenAll(new object[] { 5 }, null));
        }

        [Fact]
        public void CountDownTimerTicksOnceAndStopKeepsTheTimeRemaining()
        {
            var ticked = new ManualResetEvent(false);
            var ticks = 0;
            using (var timer = new CountDownTimer(TimeSpan.FromMilliseconds(50)))
            {
                timer.Tick += (s, e) => { ticks++; ticked.Set(); };
                timer.Start();
                Assert.True(timer.IsEnabled);
                Assert.True(ticked.WaitOne(5000));
                // The extra pause leaves room for a second tick; ticks staying at 1 shows the
                // timer fires once and then disables itself.
                Thread.Sleep(200);
                Assert.Equal(1, ticks);
                Assert.False(timer.IsEnabled);
                Assert.Equal(TimeSpan.Zero, timer.TimeRemaining);

                timer.TimeSpan = TimeSpan.FromMinutes(1);
                timer.Start();
                // Stopping right after starting with one minute set should leave over 50 seconds
                // remaining and add no tick.
                timer.Stop();
                Assert.True(timer.TimeRemaining > TimeSpan.FromSeconds(50));
                Assert.Equal(1, ticks);
            }
        }

        [Fact]
        public void CompositeExceptionComposesTheMessages()
        {
            var inner = new[] { new Exception("first"), new Exception("second") };

            // Without a message, the inner messages are joined by newlines.
            Assert.Equal("first" + Environment.NewLine + "second", new CompositeException(inner).Message);
            var composite = new CompositeException("Both failed", inner);
            // With a message, the first inner message follows on its own line and later ones are
            // indented by four spaces.
            Assert.Equal("Both failed" + Environment.NewLine + "first" + Environment.NewLine + "    second", composite.Message);
            Assert.Equal(inner, composite.Exceptions);
        }
    }
}
