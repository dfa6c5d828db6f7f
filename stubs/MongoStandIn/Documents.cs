// Stand-in for a MongoDB server: the document rules behind its commands (filters, projection,
// sort, update operators and aggregation stages), for what this project and its callers send.
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;

namespace MongoStandIn
{
    public static class Documents
    {
        public static bool Matches(BsonDocument document, BsonDocument filter)
        {
            return filter.All(element =>
            {
                switch (element.Name)
                {
                    case "$and": return element.Value.AsBsonArray.All(f => Matches(document, f.AsBsonDocument));
                    case "$or": return element.Value.AsBsonArray.Any(f => Matches(document, f.AsBsonDocument));
                    case "$nor": return !element.Value.AsBsonArray.Any(f => Matches(document, f.AsBsonDocument));
                }
                var values = Values(document, element.Name);
                return IsOperatorDocument(element.Value)
                    ? element.Value.AsBsonDocument.All(op => Holds(values, op.Name, op.Value))
                    : EqualsAny(values, element.Value);
            });
        }

        private static bool IsOperatorDocument(BsonValue value)
        {
            return value.IsBsonDocument && value.AsBsonDocument.ElementCount > 0 && value.AsBsonDocument.GetElement(0).Name.StartsWith("$");
        }

        /// <summary>
        /// Only the operators below are handled; others that MongoDB accepts, such as $regex,
        /// $size, $all or $type, throw NotSupportedException here.
        /// </summary>
        private static bool Holds(List<BsonValue> values, string op, BsonValue argument)
        {
            switch (op)
            {
                case "$eq": return EqualsAny(values, argument);
                case "$ne": return !EqualsAny(values, argument);
                case "$gt": return Candidates(values).Any(v => Comparable(v, argument) && v.CompareTo(argument) > 0);
                case "$gte": return Candidates(values).Any(v => Comparable(v, argument) && v.CompareTo(argument) >= 0);
                case "$lt": return Candidates(values).Any(v => Comparable(v, argument) && v.CompareTo(argument) < 0);
                case "$lte": return Candidates(values).Any(v => Comparable(v, argument) && v.CompareTo(argument) <= 0);
                case "$in": return argument.AsBsonArray.Any(a => EqualsAny(values, a));
                case "$nin": return !argument.AsBsonArray.Any(a => EqualsAny(values, a));
                case "$exists": return values.Count > 0 == argument.ToBoolean();
                case "$not": return !argument.AsBsonDocument.All(o => Holds(values, o.Name, o.Value));
                case "$elemMatch":
                    return values.Where(v => v.IsBsonArray).SelectMany(v => v.AsBsonArray).Any(e => IsOperatorDocument(argument)
                        ? argument.AsBsonDocument.All(o => Holds(new List<BsonValue> { e }, o.Name, o.Value))
                        : e.IsBsonDocument && Matches(e.AsBsonDocument, argument.AsBsonDocument));
                default: throw new NotSupportedException("unknown operator " + op);
            }
        }

        /// <summary>
        /// A field's values and, for an array, its elements: a filter on an array field matches
        /// when the array itself or any of its elements does.
        /// </summary>
        private static IEnumerable<BsonValue> Candidates(List<BsonValue> values)
        {
            return values.Concat(values.Where(v => v.IsBsonArray).SelectMany(v => v.AsBsonArray));
        }

        private static bool EqualsAny(List<BsonValue> values, BsonValue argument)
        {
            if (argument.IsBsonNull && (values.Count == 0 || values.Any(v => v.IsBsonNull))) return true;
            return Candidates(values).Any(v => Same(v, argument));
        }

        private static bool Same(BsonValue a, BsonValue b) => a.IsNumeric && b.IsNumeric ? a.ToDouble() == b.ToDouble() : a.Equals(b);

        private static bool Comparable(BsonValue a, BsonValue b) => a.IsNumeric && b.IsNumeric || a.BsonType == b.BsonType;

        /// <summary>
        /// The values a dotted path reaches, walking into arrays of documents on the way.
        /// </summary>
        public static List<BsonValue> Values(BsonValue value, string path)
        {
            var current = new List<BsonValue> { value };
            foreach (var part in path.Split('.'))
            {
                var next = new List<BsonValue>();
                foreach (var item in current)
                {
                    if (item.IsBsonDocument && item.AsBsonDocument.TryGetValue(part, out var child)) next.Add(child);
                    else if (item.IsBsonArray)
                    {
                        if (int.TryParse(part, out var index) && index < item.AsBsonArray.Count) next.Add(item.AsBsonArray[index]);
                        else next.AddRange(item.AsBsonArray.Where(e => e.IsBsonDocument && e.AsBsonDocument.Contains(part)).Select(e => e[part]));
                    }
                }
                current = next;
            }
            return current;
        }

        private static BsonValue Value(BsonDocument document, string path) => Values(document, path).FirstOrDefault() ?? BsonNull.Value;

        /// <summary>
        /// A field holding an array is compared here as the whole array, whereas MongoDB sorts by
        /// the array's smallest element when ascending and its largest when descending.
        /// </summary>
        public static IEnumerable<BsonDocument> Sort(IEnumerable<BsonDocument> documents, BsonDocument sort)
        {
            var list = documents.ToList();
            var comparison = Comparer<BsonDocument>.Create((a, b) =>
            {
                foreach (var key in sort)
                {
                    var result = Value(a, key.Name).CompareTo(Value(b, key.Name));
                    if (result != 0) return key.Value.ToInt32() < 0 ? -result : result;
                }
                return 0;
            });
            return sort.ElementCount == 0 ? list : list.OrderBy(d => d, comparison).ToList();
        }

        private static bool Truthy(BsonValue value) => !(value.IsBoolean && !value.AsBoolean) && !(value.IsNumeric && value.ToDouble() == 0);

        /// <summary>
        /// An inclusion projection keeps _id unless it is excluded; any other value than 0 or false
        /// includes a field, and a "$path" value takes that path's value.
        /// </summary>
        public static BsonDocument Project(BsonDocument document, BsonDocument projection)
        {
            if (projection.ElementCount == 0) return document;
            var inclusion = projection.Any(p => Truthy(p.Value));
            if (!inclusion)
            {
                // Exclusion removes top-level names only: a dotted name such as "a.b" removes
                // nothing here, while MongoDB removes the nested field.
                var kept = document.DeepClone().AsBsonDocument;
                foreach (var p in projection) kept.Remove(p.Name);
                return kept;
            }
            var result = new BsonDocument();
            if (document.Contains("_id") && (!projection.Contains("_id") || Truthy(projection["_id"]))) result["_id"] = document["_id"];
            foreach (var p in projection.Where(p => p.Name != "_id" && Truthy(p.Value)))
            {
                // Inclusion looks a plain name up only at the top level, so a dotted name such as
                // "a.b" is left out here, while MongoDB includes the nested field.
                if (p.Value.IsString && p.Value.AsString.StartsWith("$")) result[p.Name] = Value(document, p.Value.AsString.Substring(1));
                else if (document.TryGetValue(p.Name, out var value)) result[p.Name] = value;
            }
            return result;
        }

        /// <summary>
        /// Applies $set and $addToSet (a single value or $each) in the order they stand, including
        /// a repeated operator.
        /// </summary>
        public static void Update(BsonDocument document, BsonDocument update)
        {
            // Only $set and $addToSet are applied; other operators that MongoDB accepts, such as
            // $inc, $unset or $push, throw NotSupportedException here.
            foreach (var op in update)
            {
                foreach (var field in op.Value.AsBsonDocument)
                {
                    switch (op.Name)
                    {
                        case "$set":
                            Set(document, field.Name, field.Value);
                            break;
                        case "$addToSet":
                            var items = field.Value.IsBsonDocument && field.Value.AsBsonDocument.Contains("$each") ? field.Value["$each"].AsBsonArray : new BsonArray { field.Value };
                            var existing = Values(document, field.Name).FirstOrDefault();
                            var array = existing == null || existing.IsBsonNull ? new BsonArray() : existing.AsBsonArray;
                            foreach (var item in items.Where(i => !array.Any(a => Same(a, i)))) array.Add(item);
                            Set(document, field.Name, array);
                            break;
                        default:
                            throw new NotSupportedException("unknown update operator " + op.Name);
                    }
                }
            }
        }

        private static void Set(BsonDocument document, string path, BsonValue value)
        {
            var parts = path.Split('.');
            for (var i = 0; i < parts.Length - 1; i++)
            {
                if (!document.TryGetValue(parts[i], out var child) || !child.IsBsonDocument) document[parts[i]] = child = new BsonDocument();
                document = child.AsBsonDocument;
            }
            document[parts[parts.Length - 1]] = value;
        }

        public static IEnumerable<BsonDocument> Aggregate(IEnumerable<BsonDocument> documents, BsonArray pipeline)
        {
            // Only these seven stages are run; other stages that MongoDB offers, such as $unwind
            // or $lookup, throw NotSupportedException here.
            foreach (var stage in pipeline.Select(s => s.AsBsonDocument.GetElement(0)))
            {
                switch (stage.Name)
                {
                    case "$match": documents = documents.Where(d => Matches(d, stage.Value.AsBsonDocument)).ToList(); break;
                    case "$sort": documents = Sort(documents, stage.Value.AsBsonDocument); break;
                    case "$skip": documents = documents.Skip(stage.Value.ToInt32()).ToList(); break;
                    case "$limit": documents = documents.Take(stage.Value.ToInt32()).ToList(); break;
                    case "$project": documents = documents.Select(d => Project(d, stage.Value.AsBsonDocument)).ToList(); break;
                    case "$count": documents = new List<BsonDocument> { new BsonDocument(stage.Value.AsString, documents.Count()) }; break;
                    case "$group": documents = Group(documents, stage.Value.AsBsonDocument); break;
                    default: throw new NotSupportedException("unknown stage " + stage.Name);
                }
            }
            return documents;
        }

        /// <summary>
        /// An operator expression such as {$add: [...]} is returned as the literal document, while
        /// MongoDB would compute its value.
        /// </summary>
        private static BsonValue Evaluate(BsonDocument document, BsonValue expression)
        {
            if (expression.IsString && expression.AsString.StartsWith("$")) return Value(document, expression.AsString.Substring(1));
            if (expression.IsBsonDocument && !IsOperatorDocument(expression))
            {
                return new BsonDocument(expression.AsBsonDocument.Select(e => new BsonElement(e.Name, Evaluate(document, e.Value))));
            }
            return expression;
        }

        private static List<BsonDocument> Group(IEnumerable<BsonDocument> documents, BsonDocument spec)
        {
            var groups = new List<(BsonValue Key, List<BsonDocument> Members)>();
            foreach (var document in documents)
            {
                var key = Evaluate(document, spec["_id"]);
                var group = groups.FirstOrDefault(g => g.Key.Equals(key));
                if (group.Members == null) groups.Add(group = (key, new List<BsonDocument>()));
                group.Members.Add(document);
            }
            return groups.Select(g =>
            {
                var result = new BsonDocument("_id", g.Key);
                foreach (var field in spec.Where(f => f.Name != "_id"))
                {
                    var accumulator = field.Value.AsBsonDocument.GetElement(0);
                    var values = g.Members.Select(m => Evaluate(m, accumulator.Value)).ToList();
                    result[field.Name] = Accumulate(accumulator.Name, values);
                }
                return result;
            }).ToList();
        }

        private static BsonValue Accumulate(string accumulator, List<BsonValue> values)
        {
            var numbers = values.Where(v => v.IsNumeric).ToList();
            var present = values.Where(v => !v.IsBsonNull).ToList();
            switch (accumulator)
            {
                case "$sum": return Number(numbers);
                case "$count": return values.Count;
                case "$avg": return numbers.Count == 0 ? (BsonValue)BsonNull.Value : numbers.Average(n => n.ToDouble());
                case "$min": return present.Count == 0 ? BsonNull.Value : present.OrderBy(v => v).First();
                case "$max": return present.Count == 0 ? BsonNull.Value : present.OrderBy(v => v).Last();
                case "$first": return values.FirstOrDefault() ?? BsonNull.Value;
                case "$last": return values.LastOrDefault() ?? BsonNull.Value;
                case "$push": return new BsonArray(values);
                case "$addToSet": return new BsonArray(values.Distinct());
                default: throw new NotSupportedException("unknown accumulator " + accumulator);
            }
        }

        private static BsonValue Number(List<BsonValue> numbers)
        {
            if (numbers.Any(n => n.IsDouble || n.IsDecimal128)) return numbers.Sum(n => n.ToDouble());
            var sum = numbers.Sum(n => n.ToInt64());
            return sum >= int.MinValue && sum <= int.MaxValue ? (BsonValue)(int)sum : sum;
        }
    }
}
