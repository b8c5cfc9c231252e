<?xml version="1.0" encoding="utf-8"?>
<!-- exec -help -text: the job list as text, one job a line: its work request(s) with their
     parameters, the queue and the summary. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="text"/>
  <xsl:template match="/">
    <xsl:for-each select="assembly/jobs/job">
      <xsl:sort select="workRequest/@name"/>
      <xsl:variable name="job" select="."/>
      <xsl:for-each select="workRequest">
        <xsl:value-of select="@name"/>
        <xsl:text>(</xsl:text>
        <xsl:for-each select="$job/param">
          <xsl:value-of select="@name"/>
          <xsl:text>:</xsl:text>
          <xsl:value-of select="@type"/>
          <xsl:if test="position() != last()">, </xsl:if>
        </xsl:for-each>
        <xsl:text>) [</xsl:text>
        <xsl:value-of select="@queue"/>
        <xsl:text>]</xsl:text>
        <xsl:if test="$job/@summary">
          <xsl:text> - </xsl:text>
          <xsl:value-of select="$job/@summary"/>
        </xsl:if>
        <xsl:text>&#10;</xsl:text>
      </xsl:for-each>
    </xsl:for-each>
  </xsl:template>
</xsl:stylesheet>
