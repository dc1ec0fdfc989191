grammar ScenarioSpec;

// Level formulas of a scenario cell: values, a simple range, N/A, or '=' and a list of ranges and functions.
// Each alternative matches EOF itself, so ANTLR's messages (matched in ScenarioSpecExpressionEvaluator) name what may follow.
spec
    : expressionlist
    ;

expressionlist
    : numberliteral (ListSeparator numberliteral)* EOF     #LevelValueList
    | NotApplicable EOF                                     #NotAvailable
    | simplerangeexpression EOF                             #SimpleRangeExpressionInSpec
    | '=' expression (ListSeparator expression)* EOF        #FormulaExpression
    ;

expression
    : Identifier arguments                                  #FunctionExpression
    | simplerangeexpression                                 #SimpleRangeExpressionInExpression
    | numberliteral                                         #LevelValueExpression
    ;

simplerangeexpression
    : numberliteral '-' numberliteral                       #SimpleRangeExpression
    ;

numberliteral
    : IntegerLiteral
    | FloatingPointLiteral
    ;

arguments
    : '(' argumentlist ')'
    ;

argumentlist
    : numberliteral (ListSeparator numberliteral)*
    ;

// The separators come from the culture given to the lexer (ScenarioSpecLexer.cs).
IntegerLiteral
    : Digit+
    ;

FloatingPointLiteral
    : Digit* '.' Digit+ {_decimalseparator == '.'}?
    | Digit* ',' Digit+ {_decimalseparator == ','}?
    ;

ListSeparator
    : ',' {_listseparator == ','}?
    | ';' {_listseparator == ';'}?
    ;

NotApplicable
    : [Nn] '/' [Aa]
    ;

Identifier
    : [a-zA-Z_] [a-zA-Z_0-9]*
    ;

Whitespace
    : [ \t\r\n]+ -> skip
    ;

fragment Digit
    : [0-9]
    ;
