/*
 * Turns keys and bulletin events into delete actions. getDeletes maps a sequence of keys to Delete
 * actions of one record type. deleteOldRecords gathers the delete lists genDeletes makes for each
 * BEHdr/bEvent into one list. The nested classes are the function objects these pipelines call.
 */
namespace SELREFEN.I2.FS.DataProcessors {
  using static DataProcessor;
  using Microsoft.FSharp.Collections;
  using Microsoft.FSharp.Core;
  using System.Collections.Generic;
  using System.Xml;

  public static partial class BECommon {

    internal partial class MakeDelete {
      public override DataProcessor.Action Invoke(string key) {
        return DataProcessor.Action.NewDelete(this.recordType, key);
      }
    }

    internal partial class MapDeletes {
      public override IEnumerable<DataProcessor.Action> Invoke(IEnumerable<string> keys) {
        // SeqModule.Map is lazy, so each Delete is made only when the result is enumerated.
        return SeqModule.Map(this.mapping, keys);
      }
    }

    internal partial class GenEventDeletes {
      public override FSharpList<DataProcessor.Action> Invoke(XmlNode bEvent) {
        return BECommon.genDeletes(this.ctx, this.recordName, bEvent);
      }
    }

    internal partial class ConcatDeletes {
      public override IEnumerable<DataProcessor.Action> Invoke(IEnumerable<FSharpList<DataProcessor.Action>> lists) {
        // The per-event lists are joined in event order, and each keeps its own order.
        return SeqModule.Concat<FSharpList<DataProcessor.Action>, DataProcessor.Action>(lists);
      }
    }

    internal static FSharpFunc<IEnumerable<string>, IEnumerable<DataProcessor.Action>> getDeletes(string recordType) {
      return new BECommon.MapDeletes(new BECommon.MakeDelete(recordType));
    }

    /// <summary>
    /// The deletes of the derived records stored before for the events of this bulletin (an
    /// update replaces them), each event's led by the job that shows them.
    /// </summary>
    internal static IEnumerable<DataProcessor.Action> deleteOldRecords(ProcessingContext ctx, XmlElement record, string recordName) {
      // ToList runs the map and concat at once; a record with no BEHdr/bEvent gives an empty list.
      return SeqModule.ToList(new BECommon.ConcatDeletes().Invoke(SeqModule.Map(new BECommon.GenEventDeletes(ctx, recordName), SeqModule.Cast<XmlNode>(record.SelectNodes("BEHdr/bEvent")))));
    }
  }
}
